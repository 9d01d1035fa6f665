/*
 * Compares the VTank folder with a remote catalog and downloads .met and .nav files that are
 * missing or changed. RefreshCatalogAsync builds the shared list of entries and marks each one by
 * comparing with the catalog's git blob sha. CheckAsync later downloads a file and compares
 * SHA-256 hashes, and DownloadFileAsync writes those same bytes. CheckStatusesAsync and
 * DownloadOutdatedAsync walk the cached list, first refreshing the catalog or checking statuses
 * when that has not yet been done. The list reference is swapped under a lock, while the entries
 * are shared objects whose status fields are updated in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MosswartMassacre
{
    /// <summary>
    /// Keeps VTank's .met and .nav files in step with a remote catalog (PluginSettings.MetasUrl).
    /// The catalog, catalog.json, lists each remote file's path and git blob sha; files/&lt;path&gt;
    /// serves its bytes. Local copies live under the VTank folder and are compared by SHA-256.
    /// </summary>
    internal static class MetaSyncManager
    {
        /// <summary>
        /// One HttpClient serves every request, and a request running longer than 60 seconds
        /// throws; CheckStatusesAsync and DownloadFileAsync record that as an error status.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private static readonly object _lock = new object();
        /// <summary>
        /// RefreshCatalogAsync replaces this list as a whole rather than editing it, so a copy
        /// taken under the lock stays consistent.
        /// </summary>
        private static List<MetaFileEntry> _files = new List<MetaFileEntry>();

        /// <summary>
        /// DateTime.MinValue means "never done", and DownloadOutdatedAsync tests LastStatusCheckUtc
        /// against it.
        /// </summary>
        public static DateTime LastCatalogRefreshUtc { get; private set; } = DateTime.MinValue;
        public static DateTime LastStatusCheckUtc { get; private set; } = DateTime.MinValue;

        private static Uri Remote(string relative) =>
            new Uri(new Uri((PluginSettings.Instance?.MetasUrl ?? new PluginSettings().MetasUrl).TrimEnd('/') + "/"), relative);

        public static IReadOnlyList<MetaFileEntry> GetCachedFiles()
        {
            // Returns a new list, so callers can iterate while a refresh swaps _files, but the
            // entries in it are the same objects as in the cache.
            lock (_lock) return _files.ToList();
        }

        /// <summary>The VTank folder: the same rule as the navigation tab (settings, registry, default).</summary>
        public static string GetResolvedVtankPath() => PluginCore.navVisualization?.VTankDirectory ?? "";

        /// <summary>Reads the remote catalog; returns how many .met and .nav files it lists.</summary>
        public static async Task<int> RefreshCatalogAsync()
        {
            var catalog = JArray.Parse(await Http.GetStringAsync(Remote("catalog.json")));
            // An empty root leaves each local path relative to the process's current directory.
            string root = GetResolvedVtankPath();
            var files = new List<MetaFileEntry>();
            foreach (var item in catalog)
            {
                // Catalog paths are normalised to forward slashes for URLs and matching, then
                // turned into the platform separator for the local path.
                string path = ((string)item["path"]).Replace('\\', '/');
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext != ".met" && ext != ".nav") continue;
                string local = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
                bool exists = File.Exists(local);
                // The local file is hashed in git's blob format so it can be compared with the
                // catalog sha without downloading the remote file.
                bool same = exists && BlobSha(File.ReadAllBytes(local)) == (string)item["sha"];
                files.Add(new MetaFileEntry
                {
                    RelativePath = path,
                    FileName = Path.GetFileName(path),
                    Extension = ext.TrimStart('.'),
                    RemoteBlobSha = (string)item["sha"],
                    LocalPath = local,
                    LocalExists = exists,
                    Status = !exists ? MetaFileSyncStatus.NotDownloaded : same ? MetaFileSyncStatus.UpToDate : MetaFileSyncStatus.UpdateAvailable,
                    StatusText = !exists ? "Not downloaded" : same ? "Up to date" : "Update available",
                });
            }
            // Entries from a previous refresh, including statuses that CheckAsync set on them, are
            // dropped.
            lock (_lock) _files = files;
            LastCatalogRefreshUtc = DateTime.UtcNow;
            return files.Count;
        }

        /// <summary>Compares each local copy with the remote file by SHA-256.</summary>
        public static async Task<(int upToDate, int updates, int missing, int errors)> CheckStatusesAsync()
        {
            // A refresh happens only when nothing is cached, and its exceptions are not caught
            // here.
            if (GetCachedFiles().Count == 0) await RefreshCatalogAsync();
            foreach (var file in GetCachedFiles())
            {
                try
                {
                    // A failure marks only this entry, so one bad file does not stop the check of
                    // the others.
                    await CheckAsync(file);
                }
                catch (Exception ex)
                {
                    file.Status = MetaFileSyncStatus.Error;
                    file.StatusText = "Error: " + ex.Message;
                }
            }
            LastStatusCheckUtc = DateTime.UtcNow;
            var all = GetCachedFiles();
            return (all.Count(f => f.Status == MetaFileSyncStatus.UpToDate),
                    all.Count(f => f.Status == MetaFileSyncStatus.UpdateAvailable),
                    all.Count(f => f.Status == MetaFileSyncStatus.NotDownloaded),
                    all.Count(f => f.Status == MetaFileSyncStatus.Error));
        }

        /// <summary>Downloads every file that is missing or differs; current files are skipped.</summary>
        public static async Task<(int downloaded, int skipped, int failed, int backups)> DownloadOutdatedAsync()
        {
            if (LastStatusCheckUtc == DateTime.MinValue) await CheckStatusesAsync();
            int downloaded = 0, skipped = 0, failed = 0, backups = 0;
            foreach (var file in GetCachedFiles())
            {
                // The skip relies on the status already recorded, and every other entry goes to
                // DownloadFileAsync, which fetches and compares again before writing.
                if (file.Status == MetaFileSyncStatus.UpToDate)
                {
                    skipped++;
                    continue;
                }
                var result = await DownloadFileAsync(file.RelativePath);
                if (result.Downloaded) downloaded++;
                else if (result.SkippedAsCurrent) skipped++;
                else failed++;
                // Failed counts both errors and files no longer found in the catalog, and a backup
                // is counted alongside its download.
                if (result.BackupCreated) backups++;
            }
            return (downloaded, skipped, failed, backups);
        }

        /// <summary>Downloads one catalog file into the VTank folder, backing up a different local copy first.</summary>
        public static async Task<MetaDownloadResult> DownloadFileAsync(string relativePath)
        {
            var result = new MetaDownloadResult { RelativePath = relativePath };
            if (GetCachedFiles().Count == 0) await RefreshCatalogAsync();
            // The lookup ignores case and accepts backslashes, so it matches the normalised
            // RelativePath.
            var file = GetCachedFiles().FirstOrDefault(f => string.Equals(f.RelativePath, relativePath.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase));
            if (file == null)
            {
                result.Message = "Not in the remote catalog";
                return result;
            }
            try
            {
                // The bytes fetched for the comparison are the ones written, so each call
                // downloads the file only once.
                byte[] remote = await CheckAsync(file);
                if (file.Status == MetaFileSyncStatus.UpToDate)
                {
                    result.SkippedAsCurrent = true;
                    result.Message = "Already current, skipped";
                    return result;
                }
                // Creates any missing subfolders from a nested catalog path before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(file.LocalPath));
                if (file.LocalExists)
                {
                    // The backup name carries the local time to the second, so a second backup
                    // within the same second overwrites the first because overwrite is true.
                    File.Copy(file.LocalPath, $"{file.LocalPath}.{DateTime.Now:yyyyMMddHHmmss}.bak", true);
                    result.BackupCreated = true;
                }
                File.WriteAllBytes(file.LocalPath, remote);
                file.LocalExists = true;
                // The entry is set from what was just written, without re-reading the file.
                file.LocalSha256 = file.RemoteSha256;
                file.Status = MetaFileSyncStatus.UpToDate;
                file.StatusText = "Up to date";
                result.Downloaded = true;
                result.Message = result.BackupCreated ? "Downloaded (old copy backed up)" : "Downloaded";
            }
            catch (Exception ex)
            {
                file.Status = MetaFileSyncStatus.Error;
                file.StatusText = "Error: " + ex.Message;
                result.Message = "Download failed: " + ex.Message;
            }
            return result;
        }

        /// <summary>The git blob sha of a file's content, as the catalog lists it.</summary>
        private static string BlobSha(byte[] content)
        {
            // Git hashes a blob as SHA-1 over the header "blob <length>" plus a zero byte,
            // followed by the content; for 12 bytes the header is "blob 12" and a zero byte. The
            // result is lowercase hex without separators, the form git prints shas in.
            byte[] header = System.Text.Encoding.ASCII.GetBytes($"blob {content.Length}\0");
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
                return BitConverter.ToString(sha1.ComputeHash(header.Concat(content).ToArray())).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Fetches the remote file, hashes both copies and sets the entry's status; returns the remote bytes.</summary>
        private static async Task<byte[]> CheckAsync(MetaFileEntry file)
        {
            // EscapeUriString escapes characters such as spaces but keeps '/', so nested paths
            // stay separate URL segments.
            byte[] remote = await Http.GetByteArrayAsync(Remote("files/" + Uri.EscapeUriString(file.RelativePath)));
            file.RemoteSha256 = UpdateManager.Sha256(remote);
            file.LocalExists = File.Exists(file.LocalPath);
            // A missing file gets a null local hash, and its status then rests on existence alone.
            file.LocalSha256 = file.LocalExists ? UpdateManager.Sha256(File.ReadAllBytes(file.LocalPath)) : null;
            if (!file.LocalExists)
            {
                file.Status = MetaFileSyncStatus.NotDownloaded;
                file.StatusText = "Not downloaded";
            }
            else if (file.LocalSha256 == file.RemoteSha256)
            {
                file.Status = MetaFileSyncStatus.UpToDate;
                file.StatusText = "Up to date";
            }
            else
            {
                file.Status = MetaFileSyncStatus.UpdateAvailable;
                file.StatusText = "Update available";
            }
            return remote;
        }
    }
}
