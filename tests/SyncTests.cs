/*
 * Exercises the plugin's update and meta sync against folders served by the Server helper, driving
 * it through chat commands and window controls. Publish writes a plugin build plus a version.json
 * describing it into the update folder, and the test rewrites that folder between steps to move
 * the plugin through its states: no check yet, failed check, up to date, a bad hash, then a good
 * install. The meta test lays out a remote folder and a local VTank folder, then checks the counts
 * for comparing, listing, filtering and pulling.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using VirindiViewService.Controls;
using Xunit;

namespace MosswartMassacre.Tests
{
    /// <summary>Updates and metas, from the server stand-in's folders.</summary>
    public class SyncTests
    {
        /// <summary>
        /// Each call makes a fresh folder with a random name, so tests never share remote files.
        /// </summary>
        private static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mm-sync-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Writes the build and a version.json pointing at it; the hash is the lowercase hex
        /// SHA-256 of the bytes unless an explicit one is passed.
        /// </summary>
        private static void Publish(string folder, string version, byte[] file, string sha256 = null)
        {
            File.WriteAllBytes(Path.Combine(folder, "MosswartMassacre.dll"), file);
            sha256 = sha256 ?? BitConverter.ToString(SHA256.Create().ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            File.WriteAllText(Path.Combine(folder, "version.json"), $"{{\"version\":\"{version}\",\"file\":\"MosswartMassacre.dll\",\"sha256\":\"{sha256}\"}}");
        }

        [Fact]
        public void UpdatesAreCheckedAndInstalledBesideThePlugin()
        {
            string updates = TempDir();
            using (var server = new Server(updates: updates))
            using (var game = new Game(server.SettingsJson()))
            {
                string plugin = Path.Combine(game.Folder, "MosswartMassacre.dll");
                File.WriteAllText(plugin, "current build");

                // Installing before any check is refused.
                game.Type("/mm update");
                Assert.NotNull(game.WaitForLine("[Update] Check for updates first"));

                // Nothing is published yet, so the check fails.
                game.Type("/mm checkforupdate");
                Assert.NotNull(game.WaitForLine("[Update] Check failed"));

                // Publishes the running version, so the check must report no update.
                Publish(updates, Constants.PluginVersion, new byte[] { 1, 2, 3 });
                game.Type("/mm checkforupdate");
                Assert.NotNull(game.WaitForLine("[Update] Up to date"));
                game.WaitFor(() => game.Control<HudStaticText>("lblUpdateStatus").Text == "Up to date");

                // The hash here replaces the computed one, so the download is expected to fail the
                // SHA-256 check and leave the installed file untouched.
                Publish(updates, "99.0.0.0", new byte[] { 4, 5, 6 }, sha256: new string('0', 64));
                game.Control<HudButton>("btnCheckUpdate").PerformHit();
                Assert.True(game.WaitFor(() => game.Control<HudStaticText>("lblUpdateStatus").Text == "Update available"));
                game.Type("/mm update");
                Assert.NotNull(game.WaitForLine("[Update] Install failed, the current version is unchanged: download does not match its SHA-256"));
                Assert.Equal("current build", File.ReadAllText(plugin));

                // Republishes the same bytes with their real hash.
                Publish(updates, "99.0.0.0", new byte[] { 4, 5, 6 });
                game.Type("/mm checkforupdate");
                // The earlier button check already put one "Update available" line in chat, so a
                // count of two means this new check has finished.
                game.WaitFor(() => game.Chat.Count(l => l.Contains("Update available")) == 2);
                game.Type("/mm update");
                Assert.NotNull(game.WaitForLine("[Update] Installed v99.0.0.0"));
                Assert.Equal(new byte[] { 4, 5, 6 }, File.ReadAllBytes(plugin));
                // The replaced build is kept beside the plugin with a .bak suffix.
                Assert.Equal("current build", File.ReadAllText(plugin + ".bak"));
            }
        }

        [Fact]
        public void MetasAreComparedPulledWithBackupsAndListedInTheTab()
        {
            string metas = TempDir();
            Directory.CreateDirectory(Path.Combine(metas, "sub"));
            File.WriteAllText(Path.Combine(metas, "same.met"), "same");
            File.WriteAllText(Path.Combine(metas, "changed.met"), "remote v2");
            File.WriteAllText(Path.Combine(metas, "sub", "route.nav"), "nav");
            File.WriteAllText(Path.Combine(metas, "missing.met"), "new");
            File.WriteAllText(Path.Combine(metas, "readme.txt"), "not a meta");
            using (var server = new Server(metas: metas))
            using (var game = new Game(server.SettingsJson()))
            {
                string vtank = Path.Combine(game.Folder, "VTank");
                Directory.CreateDirectory(vtank);
                File.WriteAllText(Path.Combine(vtank, "same.met"), "same");
                File.WriteAllText(Path.Combine(vtank, "changed.met"), "local v1");
                game.Control<HudTextBox>("txtVTankPath").SetByUser(vtank);

                game.Type("/mm metasrefresh");
                // Four, because readme.txt is not a .met or .nav file.
                Assert.NotNull(game.WaitForLine("[Metas] Loaded 4 remote .met/.nav files"));
                game.Type("/mm metascheck");
                // Missing counts both missing.met and sub/route.nav.
                Assert.NotNull(game.WaitForLine("[Metas] Up-to-date: 1, Updates: 1, Missing: 2, Errors: 0"));

                game.Control<HudButton>("btnRefreshMetasList").PerformHit();
                var list = game.Control<HudList>("lstMetasFiles");
                // Column 1 holds the file name and column 2 its status; the test expects same.met
                // in the last of the four rows.
                Assert.True(game.WaitFor(() => list.RowCount == 4 && ((HudStaticText)list[3][1]).Text == "same.met"));
                Assert.Equal("Not downloaded", ((HudStaticText)list[0][2]).Text);
                // Filtering by "route" leaves only the nav file, which the download button then
                // fetches into the same subfolder under VTank.
                game.Control<HudTextBox>("txtMetasSearch").SetByUser("route");
                Assert.Equal(1, list.RowCount);
                game.Control<HudButton>("btnDownloadSelectedMeta").PerformHit();
                Assert.True(game.WaitFor(() => File.Exists(Path.Combine(vtank, "sub", "route.nav"))));

                game.Type("/mm metaspullfile same.met");
                Assert.NotNull(game.WaitForLine("[Metas] same.met: Already current, skipped"));
                game.Type("/mm metaspullfile nope.met");
                Assert.NotNull(game.WaitForLine("[Metas] nope.met: Not in the remote catalog"));
                game.Type("/mm metaspull");
                // route.nav was fetched already, so it is skipped along with same.met; only
                // changed.met had a local copy to back up.
                Assert.NotNull(game.WaitForLine("[Metas] Downloaded: 2, Skipped: 2, Failed: 0, Backups: 1"));
                Assert.Equal("remote v2", File.ReadAllText(Path.Combine(vtank, "changed.met")));
                // Exactly one timestamped-style changed.met.*.bak holds the old local content.
                Assert.Equal("local v1", File.ReadAllText(Directory.GetFiles(vtank, "changed.met.*.bak").Single()));
                Assert.False(File.Exists(Path.Combine(vtank, "readme.txt")));
            }
        }
    }
}
