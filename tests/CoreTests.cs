using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using VirindiViewService.Controls;
using Xunit;

namespace MosswartMassacre.Tests
{
    public class CoreTests
    {
        [Fact]
        public void LifecycleSavesSettingsAndHotReloadPicksThemUp()
        {
            string folder;
            using (var game = new Game())
            {
                folder = game.Folder;
                Assert.Contains("[Mosswart Massacre] Mosswart Massacre has started!", game.Chat);
                game.Type("/mm verbose");
                game.Type("/mm meta");
                // Single throws if no window, or more than one, has this title, so a view left
                // open by an earlier test would fail here.
                var main = VirindiViewService.HudView.Open.Single(v => v.Title == "Mosswart Massacre");
                main.Location = new System.Drawing.Point(300, 200);

                // The settings file read next is written during Unload, under a name taken from
                // the logged-in character.
                game.Plugin.Unload();
                var saved = JObject.Parse(File.ReadAllText(Path.Combine(folder, Game.Settings)));
                Assert.True((bool)saved["VerboseLogging"]);
                Assert.False((bool)saved["RareMetaEnabled"]);

                // The character is already logged in when this load happens, so the plug-in takes
                // its hot-reload path. The window position, the rare-meta toggle shown as OFF and
                // the verbose flag must all be restored from the file saved on unload.
                game.Plugin = Decal.Adapter.PluginBase.Load<PluginCore>(); // already in world: hot reload
                Assert.Contains(game.Chat, l => l.EndsWith("Hot reload initialization complete"));
                Assert.Equal(new System.Drawing.Point(300, 200), VirindiViewService.HudView.Open.Single(v => v.Title == "Mosswart Massacre").Location);
                Assert.Equal("Auto Loot Rare: [OFF]", game.Control<HudStaticText>("lblAutoLootRare").Text);
                game.Type("/mm queststatus");
                Assert.Contains("[Mosswart Massacre] Verbose Logging: True", game.Chat);
            }
        }

        [Fact]
        public void SecondCharacterGetsItsOwnSettingsFile()
        {
            using (var game = new Game(editWorld: w => w["character"]["name"] = "Other Toon"))
            {
                game.Type("/mm verbose");
                game.Plugin.Unload();
                // Cleared so that Game.Dispose does not unload the plug-in a second time.
                game.Plugin = null;
                Assert.True(File.Exists(Path.Combine(game.Folder, "Other Toon.settings.json")));
                // The file name follows the edited character name, and no file is written under
                // the default character's name.
                Assert.False(File.Exists(Path.Combine(game.Folder, Game.Settings)));
            }
        }

        [Fact]
        public void RareIsCountedSetsVTankMetaAndIsSaidInAllegianceLater()
        {
            using (var game = new Game())
            {
                // Another player's discovery line changes neither the count nor the meta state;
                // only the logged-in character's own rare counts.
                game.Core.GameChat("Someone Else has discovered the Pearl!", 0);
                game.Core.GameChat("Mossy Moss has discovered the Pearl of Spirit Stealing!", 0);
                Assert.Equal("loot_rare", uTank2.VTank.Current.MetaState);
                Assert.Equal("Rare Count: 1", game.Control<HudStaticText>("lblRareCount").Text);
                // The allegiance announcement is delayed. It is absent straight after the rare but
                // must appear within 5 s while WaitForLine pumps the timers.
                Assert.DoesNotContain(game.Chat, l => l.Contains("says, \"Pearl of Spirit Stealing\""));
                Assert.NotNull(game.WaitForLine("[Allegiance] Mossy Moss says, \"Pearl of Spirit Stealing\"", 5000));

                // SetByUser raises the change as a click would. With rare meta off, a later rare
                // keeps the meta state that was set by hand, yet is still counted, which gives
                // Rares Found: 2.
                game.Control<HudCheckBox>("chkRareMetaEnabled").SetByUser(false);
                uTank2.VTank.Current.MetaState = "Hunting";
                game.Core.GameChat("Mossy Moss has discovered the Skeleton Key!", 0);
                Assert.Equal("Hunting", uTank2.VTank.Current.MetaState);
                Assert.Equal("Auto Loot Rare: [OFF]", game.Control<HudStaticText>("lblAutoLootRare").Text);
                game.Type("/mm report");
                Assert.Contains("Rares Found: 2", game.Chat.Last());
            }
        }

        [Fact]
        public void AllegianceReportAnswersOnlyColour18ReportLines()
        {
            using (var game = new Game())
            {
                game.Core.GameChat("You killed Drudge Skulker!", 0);
                // The same !report line in colour 0 gets no reply.
                game.Core.GameChat("[Allegiance] Bob says, \"!report\"", 0);
                Assert.DoesNotContain(game.Chat, l => l.StartsWith("[Allegiance] Mossy Moss says"));
                game.Core.GameChat("[Allegiance] Bob says, \"!report\"", 18);
                // Only the colour-18 line is answered, and the reply includes the kill from the
                // earlier chat line.
                Assert.StartsWith("[Allegiance] Mossy Moss says, \"Total Kills: 1, Kills per Hour:", game.Chat.Last());
            }
        }

        [Fact]
        public void DeathsComeFromTheDeathEventAndProperty43()
        {
            using (var game = new Game())
            {
                game.Core.World.Die();
                game.Type("/mm deathstats");
                Assert.Contains("[Mosswart Massacre] Session Deaths: 1", game.Chat);
                Assert.Contains("[Mosswart Massacre] Total Deaths: 8", game.Chat);
                // testdeath bumps the same session counter that the death event raised, from 1 to
                // 2.
                game.Type("/mm testdeath");
                Assert.Contains("[Mosswart Massacre] Manually incremented sessionDeaths to: 2", game.Chat);
            }
        }

        [Fact]
        public void TapersAreCountedInMainAndSidePacksAndFollowChanges()
        {
            using (var game = new Game())
            {
                game.Type("/mm testtaper");
                // 120 + 30 = 150, the taper figure that telemetry sends in StreamingTests.
                Assert.Contains("[Mosswart Massacre] Main Pack Tapers: 120", game.Chat);
                Assert.Contains("[Mosswart Massacre] Side Pack Tapers: 30", game.Chat);
                // A quoted name with a space, in lower case, still finds the item named "Prismatic
                // Taper".
                game.Type("/mm finditem \"prismatic taper\"");
                Assert.Contains("[Mosswart Massacre] Display Icon: 0x60012DD", game.Chat);
                game.Type("/mm finditem Nothing");
                Assert.Contains("[Mosswart Massacre] NOT FOUND: 'Nothing'", game.Chat);

                // The expected cached count of 105 fits 100 in the changed stack plus the new
                // stack of 5 once item 1003 is gone. It must also equal a full recount.
                game.Core.World.Change(1001, JObject.Parse("{\"longs\":{\"StackCount\":100}}"));
                game.Core.World.Add(JObject.Parse("{\"id\":4020,\"name\":\"Prismatic Taper\",\"class\":\"SpellComponent\",\"container\":1002,\"longs\":{\"StackCount\":5}}"));
                game.Core.World.Remove(1003);
                game.Type("/mm testtaper");
                Assert.Contains("[Mosswart Massacre] Cached Count: 105", game.Chat);
                Assert.Contains("[Mosswart Massacre] [OK] Cached count matches Utils count", game.Chat);
            }
        }

        [Fact]
        public void VTankMetaStateAndWaypoints()
        {
            using (var game = new Game())
            {
                game.Type("/mm getmetastate");
                Assert.Equal("[Mosswart Massacre] Hunting", game.Chat.Last());
                // The status label is refreshed later than the chat reply, so the test waits for
                // it.
                Assert.True(game.WaitFor(() => game.Control<HudStaticText>("lblStatus").Text == "Meta State: Hunting"));
                game.Type("/mm nextwp");
                Assert.Equal("[Mosswart Massacre] Advanced VTank to next waypoint.", game.Chat.Last());
                game.Type("/mm vtanktest");
                // One advance from 0 over a 3-point route gives 1. AdvanceWaypoint wraps the index
                // modulo the number of points.
                Assert.Contains("[Mosswart Massacre] NavCurrent: 1", game.Chat);
                Assert.Contains("[Mosswart Massacre] NavNumPoints: 3", game.Chat);
                // With an empty route AdvanceWaypoint returns false, and the plug-in reports the
                // failure instead.
                uTank2.VTank.Current.Route.Clear();
                game.Type("/mm nextwp");
                Assert.Equal("[Mosswart Massacre] Failed to advance VTank waypoint. Is VTank running?", game.Chat.Last());
            }
        }

        [Fact]
        public void LocShowsMapAndLocalPosition()
        {
            using (var game = new Game(editWorld: w => { w["character"]["ns"] = -3.21; w["character"]["ew"] = -10.05; }))
            {
                game.Type("/mm loc");
                // Negative ns and ew are shown as S and W, rounded to one decimal, next to the
                // local X, Y and Z.
                Assert.Equal("[Mosswart Massacre] Location: 3.2S, 10.1W  (X=83.2, Y=41.5, Z=22.0)", game.Chat.Last());
            }
        }

        [Fact]
        public void DistanceIsMeasuredInMetresOnTheMap()
        {
            var here = new Coordinates(45.0, 12.0, 5);
            // Both axes use 240 m per map unit and height is ignored. One unit east gives 240, and
            // 0.75 north with 1 east gives √(180² + 240²) = 300.
            Assert.Equal(240, here.DistanceToFlat(new Coordinates(45.0, 13.0, 900)), 6);
            Assert.Equal(300, here.DistanceToFlat(new Coordinates(45.75, 13.0, 0)), 6);
        }
    }
}
