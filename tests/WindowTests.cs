/*
 * Drives the plugin's windows by control name, the way a player clicks and types, and checks what
 * the labels, lists and settings show afterwards. Each test builds its own Game, optionally with
 * an edited world, and reads results through Control lookups, the chat log, the D3D service's
 * objects and PluginSettings.Instance. The tests cover the main window with its settings and
 * statistics, the flag tracker, the navigation route drawing, and the chest looter's success,
 * refusal and stop paths.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using VirindiViewService;
using VirindiViewService.Controls;
using Xunit;

namespace MosswartMassacre.Tests
{
    /// <summary>The in-game windows, acted on by control name as a person would.</summary>
    public class WindowTests
    {
        /// <summary>
        /// Every list cell read here is a HudStaticText; the cast fails on any other control.
        /// </summary>
        private static string Cell(HudList list, int row, int column) => ((HudStaticText)list[row][column]).Text;

        [Fact]
        public void MainWindowSettingsAndStatisticsAnswer()
        {
            using (var game = new Game())
            {
                // The tab order is asserted exactly, so adding or moving a tab breaks this line.
                Assert.Equal(new[] { "Main", "Settings", "Statistics", "Navigation", "Flag Tracker", "Chest Looter", "Metas" },
                    game.Control<HudTabView>("nbMain").Pages);
                // Editing a control writes straight through to the shared settings instance, with
                // no save step.
                game.Control<HudTextBox>("txtCharTag").SetByUser("raid");
                game.Control<HudCheckBox>("chkAutoUpdateEnabled").SetByUser(true);
                Assert.Equal("raid", PluginSettings.Instance.CharTag);
                Assert.True(PluginSettings.Instance.AutoUpdateEnabled);

                // One kill and one rare give a rare rate of 1 / 1 = 100.00%, shown with two
                // decimals.
                game.Core.GameChat("You killed Drudge Skulker!", 0);
                game.Core.GameChat("Mossy Moss has discovered the Pearl!", 0);
                Assert.Equal("1", game.Control<HudStaticText>("lblDetailedKillsValue").Text);
                Assert.Equal("1", game.Control<HudStaticText>("lblRareStatsValue").Text);
                Assert.Equal("100.00%", game.Control<HudStaticText>("lblRareRateValue").Text);
                Assert.Equal("0 min ago", game.Control<HudStaticText>("lblLastKillValue").Text);
                Assert.EndsWith("kills/hr", game.Control<HudStaticText>("lblBestHourValue").Text);

                game.Control<HudButton>("btnResetStats").PerformHit();
                Assert.Equal("Total Kills: 0", game.Control<HudStaticText>("lblTotalKills").Text);
                Assert.Equal("Rare Count: 0", game.Control<HudStaticText>("lblRareCount").Text);

                // Reopening through the command must not stack a second window, and the tag typed
                // earlier must still be shown.
                game.Type("/mm gui");
                Assert.Single(HudView.Open, v => v.Title == "Mosswart Massacre");
                Assert.Equal("raid", game.Control<HudTextBox>("txtCharTag").Text);
            }
        }

        [Fact]
        public void FlagTrackerListsTheCharactersFlagsAndClosesWhenHidden()
        {
            // Adds one extra object to the world before the game starts, in the same container
            // value the looter test expects looted items to reach.
            using (var game = new Game(editWorld: w => ((JArray)w["objects"]).Add(JObject.Parse("{\"id\":1101,\"name\":\"Asheron's Lesser Benediction\",\"class\":\"Misc\",\"container\":\"0x50000001\"}"))))
            {
                game.Control<HudButton>("btnOpenFlagTracker").PerformHit();
                var cantrips = game.Control<HudList>("lstCantrips");
                // Rows are flattened to "name=value" strings from columns 1 and 2 so membership
                // can be checked with Contains.
                var rows = Enumerable.Range(0, cantrips.RowCount).Select(r => Cell(cantrips, r, 1) + "=" + Cell(cantrips, r, 2)).ToList();
                Assert.Contains("Strength=Major", rows);
                Assert.Contains("Focus=Legendary", rows);
                Assert.Contains("War Magic=N/A", rows);

                var augs = game.Control<HudList>("lstAugmentations");
                Assert.Contains(Enumerable.Range(0, augs.RowCount), r => Cell(augs, r, 0) == "Increased Spell Duration" && Cell(augs, r, 1) == "[3/5]");
                Assert.Contains(Enumerable.Range(0, augs.RowCount), r => Cell(augs, r, 0) == "10% Health Increase" && Cell(augs, r, 1) == "[MAX]");
                var recalls = game.Control<HudList>("lstRecallSpells");
                Assert.Contains(Enumerable.Range(0, recalls.RowCount), r => Cell(recalls, r, 1) == "Recall the Sanctuary" && Cell(recalls, r, 2) == "Known");
                var quests = game.Control<HudList>("lstQuests");
                Assert.Equal(4, quests.RowCount); // header and three quests; the maxed one is left out
                // Rows 1 to 3 are searched because row 0 is the header.
                Assert.Contains(Enumerable.Range(1, 3), r => Cell(quests, r, 0) == "Blank Augmentation Gem" && Cell(quests, r, 1) == "READY" && Cell(quests, r, 3) == "14d");

                // The cantrip list changes only after the refresh button is pressed.
                game.Core.World.SetEnchantment(2602, -1);
                game.Control<HudButton>("btnRefreshCantrips").PerformHit();
                Assert.Contains(Enumerable.Range(0, cantrips.RowCount), r => Cell(cantrips, r, 1) == "Armor" && Cell(cantrips, r, 2) == "Major");

                // Hiding the tracker view closes it, so its controls can no longer be found within
                // two seconds.
                HudView.Open.Single(v => v.Title == "Mossy Tracker").Visible = false;
                Assert.True(game.WaitFor(() => game.Control<HudList>("lstCantrips") == null, 2000));
            }
        }

        [Fact]
        public void NavigationListsLoadsDrawsAndClearsRoutes()
        {
            using (var game = new Game())
            {
                string dir = Path.Combine(game.Folder, "VTank");
                Directory.CreateDirectory(dir);
                // Only hunt.nav holds point data; with three points the test expects two visible
                // bars, the first anchored at 12.35, halfway between 12.3 and 12.4.
                File.WriteAllText(Path.Combine(dir, "hunt.nav"), "uTank2 NAV 1.2\n1\n3\n0\n45.6\n12.3\n0\n0\n0\n45.7\n12.4\n0\n0\n0\n45.8\n12.5\n0\n0\n");
                File.WriteAllText(Path.Combine(dir, "chase.nav"), "uTank2 NAV 1.2\n3\nBob\n12345\n");
                File.WriteAllText(Path.Combine(dir, "follow.nav"), "uTank2 NAV 1.2\n3\nX\n1\n");
                game.Control<HudTextBox>("txtVTankPath").SetByUser(dir);

                var combo = game.Control<HudCombo>("cmbNavFiles");
                // follow.nav is expected to be left out of the list, which starts with "None".
                Assert.Equal(new[] { "None", "chase", "hunt" }, Enumerable.Range(0, combo.Count).Select(i => ((HudStaticText)combo[i]).Text));

                combo.SetByUser(2);
                var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                // Loading under a comma decimal locale proves the route's numbers are read
                // independently of culture; 12.3 must not be misread.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE"); // a comma locale
                try { game.Control<HudButton>("btnLoadRoute").PerformHit(); }
                finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
                game.Control<HudCheckBox>("chkNavVisualizationEnabled").SetByUser(true);
                var bars = game.Core.D3DService.Objects;
                Assert.Equal(2, bars.Count(b => b.Visible));
                Assert.Equal(12.35, bars.First(b => b.Visible).AnchorCoords[0], 3);
                Assert.Equal("Status: hunt (3 points) - Visible", game.Control<HudStaticText>("lblNavStatus").Text);

                // Index 1 is the chase route, which names a target rather than points, so it
                // cannot be drawn and any bars from hunt are hidden.
                combo.SetByUser(1);
                game.Control<HudButton>("btnLoadRoute").PerformHit();
                Assert.Contains("[Mosswart Massacre] Navigation: Target route 'Bob' cannot be visualized", game.Chat);
                Assert.Equal(0, bars.Count(b => b.Visible));

                combo.SetByUser(2);
                game.Control<HudButton>("btnLoadRoute").PerformHit();
                // Turning visualization off hides the bars while the route stays loaded; clearing
                // then resets the status text.
                game.Control<HudCheckBox>("chkNavVisualizationEnabled").SetByUser(false);
                Assert.Equal(0, bars.Count(b => b.Visible));
                game.Control<HudButton>("btnClearRoute").PerformHit();
                Assert.Equal("Status: No route loaded", game.Control<HudStaticText>("lblNavStatus").Text);
            }
        }

        [Fact]
        public void ChestLooterUnlocksOpensAndLootsTheNamedChest()
        {
            using (var game = new Game())
            {
                // Looting is refused until both the chest and key names are set.
                game.Type("/mm lootchest");
                Assert.Contains("[Mosswart Massacre] [ChestLooter] Chest name and key name must both be set", game.Chat);
                game.Type("/mm setchest Legendary Chest");
                game.Type("/mm setkey Legendary Key");
                Assert.Equal("Legendary Chest", game.Control<HudTextBox>("txtChestName").Text);
                // The key name is persisted to the settings file on disk under
                // ChestLooterSettings.KeyName.
                Assert.Equal("Legendary Key", (string)JObject.Parse(File.ReadAllText(Path.Combine(game.Folder, Game.Settings)))["ChestLooterSettings"]["KeyName"]);

                // Sets the looter delay to 100 before the run so it finishes inside the WaitFor
                // wait.
                PluginSettings.Instance.ChestLooterSettings.DelaySpeed = 100;
                game.Type("/mm lootchest");
                Assert.True(game.WaitFor(() => game.Control<HudStaticText>("lblLooterStatus").Text == "Status: Done: looted 2 items"));
                // Looted item 3002 must end up in that container.
                Assert.Equal(0x50000001, game.Core.WorldFilter[3002].Container);
                Assert.Contains("You unlock the Legendary Chest.", game.Chat);
            }
        }

        [Fact]
        public void ChestLooterRefusesWithoutKeyStopsOnRequestAndTabChecksTheSelection()
        {
            using (var game = new Game())
            {
                game.Type("/mm setchest Legendary Chest");
                game.Type("/mm setkey Missing Key");
                game.Type("/mm lootchest");
                Assert.Contains("[Mosswart Massacre] [ChestLooter] No key named 'Missing Key' in your pack", game.Chat);

                // The tab's Set buttons read the current selection: 2002 is rejected as not a
                // container, 1004 sets the key name.
                game.Core.Actions.CurrentSelection = 2002;
                game.Control<HudButton>("btnSetChest").PerformHit();
                Assert.Equal("[Mosswart Massacre] [ChestLooter] Selected object is not a container", game.Chat.Last());
                game.Core.Actions.CurrentSelection = 1004;
                game.Control<HudButton>("btnSetKey").PerformHit();
                Assert.Equal("Legendary Key", game.Control<HudTextBox>("txtKeyName").Text);

                game.Control<HudButton>("btnStartLooter").PerformHit();
                // Stopping right after starting must leave the status at Stopped.
                game.Type("/mm stoploot");
                Assert.Equal("Status: Stopped", game.Control<HudStaticText>("lblLooterStatus").Text);
                // The condition is always false, so this simply waits 1500 ms for any pending
                // looter steps.
                game.WaitFor(() => false, 1500);
                // The chest is still locked, showing the stop took effect before the unlock; the
                // false argument is only the default when the value is absent.
                Assert.True(game.Core.WorldFilter[2001].Values(Decal.Adapter.Wrappers.BoolValueKey.Locked, false));
            }
        }
    }
}
