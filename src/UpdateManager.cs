/*
 * Checks a remote source for a newer plug-in build and installs it in place of the running DLL.
 * CheckForUpdateAsync reads version.json and stores the advertised version, file name and hash in
 * static fields. DownloadAndInstallUpdateAsync then uses those fields, so it works only after a
 * successful check. CheckAndInstallAsync chains the two. The download is checked for length and,
 * when a hash is given, for SHA-256 before the current file is backed up and overwritten.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MosswartMassacre
{
    /// <summary>
    /// Checks the update source (PluginSettings.UpdateUrl) for a newer plug-in and installs it
    /// beside the current one, keeping a backup. The source serves version.json, naming the
    /// latest version, its file and the file's SHA-256, and the file itself.
    /// </summary>
    internal static class UpdateManager
    {
        private const string PluginFileName = "MosswartMassacre.dll";
        /// <summary>
        /// One client is shared by every request, and each request is given up after 30 seconds.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private static string _latestVersion;
        private static string _latestFile;
        private static string _latestSha256;

        public static DateTime LastCheckTime { get; private set; } = DateTime.MinValue;
        public static bool IsUpdateAvailable { get; private set; }

        /// <summary>
        /// The trailing slash is added so that the file name resolves under the base path. Without
        /// it, the last path segment of the URL would be replaced by the file name.
        /// </summary>
        private static Uri Source(string file) =>
            new Uri(new Uri((PluginSettings.Instance?.UpdateUrl ?? new PluginSettings().UpdateUrl).TrimEnd('/') + "/"), file);

        /// <summary>Reads the latest version from the source and compares it with this build.</summary>
        public static async Task<bool> CheckForUpdateAsync()
        {
            try
            {
                var info = JObject.Parse(await Http.GetStringAsync(Source("version.json")));
                _latestVersion = (string)info["version"];
                // When version.json names no file, the plug-in's own file name is downloaded.
                _latestFile = (string)info["file"] ?? PluginFileName;
                // This may be null, and then the hash check during install is skipped.
                _latestSha256 = (string)info["sha256"];
                // Version compares each component as a number, so "1.10.0" is newer than "1.9.2",
                // while a string comparison would say otherwise. A missing or malformed version
                // throws here and goes to the catch. In that case IsUpdateAvailable and
                // LastCheckTime keep their earlier values.
                IsUpdateAvailable = Version.Parse(_latestVersion) > Version.Parse(Constants.PluginVersion);
                LastCheckTime = DateTime.Now;
                PluginCore.WriteToChat(IsUpdateAvailable
                    ? $"[Update] Update available: v{_latestVersion} (current v{Constants.PluginVersion}). Use /mm update to install."
                    : $"[Update] Up to date (v{Constants.PluginVersion})");
                return IsUpdateAvailable;
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat("[Update] Check failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>Downloads the new plug-in, keeps a backup of the current one and puts the new one in its place.</summary>
        public static async Task<bool> DownloadAndInstallUpdateAsync()
        {
            // LastCheckTime is set only when a check succeeds, so this test means no check has
            // completed yet.
            if (LastCheckTime == DateTime.MinValue)
            {
                PluginCore.WriteToChat("[Update] Check for updates first");
                return false;
            }
            if (!IsUpdateAvailable)
            {
                PluginCore.WriteToChat("[Update] No update available");
                return false;
            }

            // The download always replaces the plug-in's own file name, whatever name version.json
            // gave for the file.
            string target = Path.Combine(PluginCore.AssemblyDirectory, PluginFileName);
            // The file is written to a separate ".new" file first, so a failed download never
            // touches the installed DLL.
            string download = target + ".new";
            try
            {
                PluginCore.WriteToChat($"[Update] Downloading v{_latestVersion}...");
                using (var response = await Http.GetAsync(Source(_latestFile)))
                {
                    response.EnsureSuccessStatusCode();
                    byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                    long? expected = response.Content.Headers.ContentLength;
                    // Content-Length is not always sent, so it is compared only when present. An
                    // empty body is always rejected.
                    if (bytes.Length == 0 || (expected.HasValue && expected.Value != bytes.Length))
                        throw new IOException($"download incomplete ({bytes.Length} bytes)");
                    // Sha256 returns lowercase hex, and the case-insensitive comparison also
                    // accepts a hash published in uppercase.
                    if (!string.IsNullOrEmpty(_latestSha256) && !string.Equals(Sha256(bytes), _latestSha256, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("download does not match its SHA-256");
                    File.WriteAllBytes(download, bytes);
                }

                string backup = target + ".bak";
                // Each install overwrites the backup, so only the build just replaced is kept.
                if (File.Exists(target)) File.Copy(target, backup, true);
                File.Copy(download, target, true);
                File.Delete(download);

                IsUpdateAvailable = false;
                PluginCore.WriteToChat($"[Update] Installed v{_latestVersion}; the old version is kept as {Path.GetFileName(backup)}. Reload the plug-in to use it.");
                return true;
            }
            catch (Exception ex)
            {
                // Any partly written ".new" file is removed so that the next attempt starts clean.
                if (File.Exists(download)) File.Delete(download);
                PluginCore.WriteToChat("[Update] Install failed, the current version is unchanged: " + ex.Message);
                return false;
            }
        }

        /// <summary>Checks, and installs when an update is available (the auto-update after login).</summary>
        public static async Task CheckAndInstallAsync()
        {
            // The check returns false on any failure, so a failed check never leads to an install.
            if (await CheckForUpdateAsync())
                await DownloadAndInstallUpdateAsync();
        }

        internal static string Sha256(byte[] bytes)
        {
            // The 32 hash bytes come out as "AB-CD-…". Removing the dashes and lowering the case
            // gives 64 lowercase hex characters.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }
}
