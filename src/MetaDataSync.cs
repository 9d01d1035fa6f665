namespace MosswartMassacre
{
    /// <summary>
    /// UpdateAvailable means the local file exists but its hash does not match the remote one.
    /// NotDownloaded means there is no local copy. Error means the file could not be checked.
    /// </summary>
    internal enum MetaFileSyncStatus
    {
        UpToDate,
        NotDownloaded,
        UpdateAvailable,
        Error
    }

    internal sealed class MetaFileEntry
    {
        public string RelativePath { get; set; }
        public string FileName { get; set; }
        public string Extension { get; set; }
        public string RemoteBlobSha { get; set; }
        public string LocalPath { get; set; }
        public bool LocalExists { get; set; }
        public string LocalSha256 { get; set; }
        public string RemoteSha256 { get; set; }
        public MetaFileSyncStatus Status { get; set; }
        public string StatusText { get; set; }
    }

    /// <summary>
    /// SkippedAsCurrent marks a file that was left alone because its local copy already matched.
    /// </summary>
    internal sealed class MetaDownloadResult
    {
        public string RelativePath { get; set; }
        public bool Downloaded { get; set; }
        public bool SkippedAsCurrent { get; set; }
        public bool BackupCreated { get; set; }
        public string Message { get; set; }
    }
}
