using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MosswartMassacre.Tests
{
    /// <summary>The streaming jobs, against the companion server stand-in.</summary>
    public class StreamingTests
    {
        /// <summary>
        /// Starts with a comma because SettingsJson puts it after the last property.
        /// </summary>
        private const string SocketOn = ",\"WebSocketEnabled\":true";

        [Fact]
        public void StreamsTelemetryChatAndSpawnsAndRunsOnlyThisCharactersCommands()
        {
            using (var server = new Server())
            using (var game = new Game(server.SettingsJson()))
            {
                // This test's settings leave the socket off, so it is turned on by command.
                game.Type("/mm ws enable");
                Assert.True(game.WaitFor(() => server.OfType("telemetry").Any()));
                var first = server.Received;
                Assert.Equal("your_shared_secret", (string)first[0]["secret"]);
                // Registration must reach the server before any telemetry.
                Assert.True(first.FindIndex(m => (string)m["type"] == "register") < first.FindIndex(m => (string)m["type"] == "telemetry"));
                // The 150 taper total, 120 in the main pack and 30 in the side pack, arrives as a
                // string.
                Assert.Equal("150", (string)server.OfType("telemetry").First()["prismatic_taper"]);

                // The tell markup is stripped and the run of spaces after the comma collapses to
                // one, as the chat check below expects.
                game.Core.GameChat("<Tell:IIDString:1:Bob>Bob<\\Tell> tells you,   \"hi\"", 3);
                game.Core.World.Add(JObject.Parse("{\"id\":4001,\"name\":\"Mosswart\",\"class\":\"Monster\",\"ns\":12.3,\"ew\":45.6}"));
                // The two portals differ only in ns, 20.3 against 12.35. Only the nearer one is
                // expected to be reported.
                game.Core.World.Add(JObject.Parse("{\"id\":4002,\"name\":\"Far Portal\",\"class\":\"Portal\",\"ns\":20.3,\"ew\":45.6}"));
                game.Core.World.Add(JObject.Parse("{\"id\":4003,\"name\":\"Near Portal\",\"class\":\"Portal\",\"ns\":12.35,\"ew\":45.6}"));
                // WebSocket.OnServerCommand is static, so this failing handler is removed before
                // the test ends. Until then the commands must still run even though a subscriber
                // throws.
                System.Action<CommandEnvelope> throwing = env => throw new System.InvalidOperationException("handler failed");
                WebSocket.OnServerCommand += throwing;
                // A command naming another character is ignored, which is checked later by the
                // absence of "frobnicate" in chat. The lower-case "mossy moss" still matches this
                // character.
                server.Send("{\"player_name\":\"Someone Else\",\"command\":\"/mm frobnicate\"}");
                server.Send("{\"player_name\":\"mossy moss\",\"command\":\"/mm report\"}");
                server.Send("{\"player_name\":\"Mossy Moss\",\"command\":\"/mm deathstats\"}");

                Assert.NotNull(game.WaitForLine("Total Kills: 0,"));
                Assert.NotNull(game.WaitForLine("=== Death Tracking Statistics ==="));
                WebSocket.OnServerCommand -= throwing;
                Assert.True(game.WaitFor(() => server.OfType("vitals").Any(), 7000));
                Assert.Contains(server.OfType("chat"), m => (string)m["chat"] == "Bob tells you, \"hi\"" && (int)m["colorIndex"] == 3);
                Assert.Equal("Mosswart", (string)server.OfType("spawn").Single()["monster"]);
                Assert.Equal("Near Portal", (string)server.OfType("portal").Single()["portal"]);
                Assert.DoesNotContain(game.Chat, l => l.Contains("frobnicate"));

                game.Type("/mm ws disable");
                // Gives the stop time to finish before the message count is taken.
                game.WaitFor(() => false, 300);
                int count = server.Received.Count;
                game.Core.GameChat("after disable", 0);
                game.WaitFor(() => false, 500);
                // A chat line after disabling must not reach the server within half a second.
                Assert.Equal(count, server.Received.Count);

                // Stopped and started again while the old loop waits to reconnect: one loop goes on.
                game.Type("/mm ws enable");
                // The server goes away while the socket is on, so the loop is left waiting to
                // reconnect when it is disabled and enabled again.
                server.Dispose();
                game.WaitFor(() => false, 500);
                game.Type("/mm ws disable");
                game.Type("/mm ws enable");
                using (var again = new Server(port: server.Port))
                {
                    game.WaitFor(() => false, 5000);
                    // After both loops have had time to reach the new server on the same port,
                    // exactly one registration proves only one loop survived.
                    Assert.Single(again.OfType("register"));
                }
            }
        }

        [Fact]
        public void HarmonyPrefixesCountAndStreamOtherPluginsLines()
        {
            using (var server = new Server())
            using (var game = new Game(server.SettingsJson(SocketOn)))
            {
                Assert.True(game.WaitFor(() => server.OfType("telemetry").Any()));
                game.Type("/mm decaldebug disable");
                // With decaldebug off, another plug-in's chat line is not streamed. Once it is on,
                // the line goes out with its colour, 5.
                game.Core.Actions.AddChatText("[VTank] quiet line", 5);
                game.Type("/mm decaldebug enable");
                game.Core.Actions.AddChatText("[VTank] Macro started", 5);
                game.Type("/mm decalstatus");
                Assert.Contains(game.Chat, l => l.EndsWith("Patches Active: True"));
                Assert.True(game.WaitFor(() => server.OfType("chat").Any(m => (string)m["chat"] == "[VTank] Macro started" && (int)m["colorIndex"] == 5)));
                Assert.DoesNotContain(server.OfType("chat"), m => (string)m["chat"] == "[VTank] quiet line");
            }
        }

        [Fact]
        public void InventoryIsUploadedWholeAfterLoginAndThenByDelta()
        {
            using (var server = new Server())
            using (var game = new Game(server.SettingsJson(SocketOn)))
            {
                // The full upload after login may take up to 9 s and covers 6 items.
                Assert.True(game.WaitFor(() => server.OfType("full_inventory").Any(), 9000));
                Assert.Equal(6, (int)server.OfType("full_inventory").Single()["item_count"]);
                game.Type("/mm sendinventory");
                // sendinventory forces a second full upload.
                Assert.True(game.WaitFor(() => server.OfType("full_inventory").Count() == 2));

                game.Core.World.Add(JObject.Parse("{\"id\":4010,\"name\":\"Pyreal\",\"class\":\"Money\",\"container\":1002,\"longs\":{\"StackCount\":5}}"));
                game.Core.World.Change(4010, JObject.Parse("{\"longs\":{\"StackCount\":9}}"));
                // An object on the ground, with a position and no container, produces no delta.
                // That leaves exactly three deltas: add, update and remove, in that order.
                game.Core.World.Add(JObject.Parse("{\"id\":4011,\"name\":\"Rock\",\"class\":\"Misc\",\"ns\":1,\"ew\":1}"));
                game.Core.World.Remove(4010);
                Assert.True(game.WaitFor(() => server.OfType("inventory_delta").Count() == 3));
                var deltas = server.OfType("inventory_delta").ToList();
                Assert.Equal(new[] { "add", "update", "remove" }, deltas.Select(d => (string)d["action"]));
                // The new stack count of 9 appears under IntValues key "12".
                Assert.Equal(9, (int)deltas[1]["item"]["IntValues"]["12"]);
                Assert.Equal(4010, (int)deltas[2]["itemId"]);
            }
        }

        [Fact]
        public void EquippedItemCantripStateFollowsItsMana()
        {
            using (var server = new Server())
            using (var game = new Game(server.SettingsJson(SocketOn)))
            {
                Assert.True(game.WaitFor(() => server.OfType("telemetry").Any()));
                // Item 1005's cantrip state follows its mana: 800 gives active, and 0 gives
                // not_active in a later message.
                game.Core.World.Change(1005, JObject.Parse("{\"longs\":{\"CurrentMana\":800}}"));
                Assert.True(game.WaitFor(() => server.OfType("equipment_cantrip_state").Any()));
                Assert.Equal("active", (string)server.OfType("equipment_cantrip_state").Last()["items"][0]["state"]);
                game.Core.World.Change(1005, JObject.Parse("{\"longs\":{\"CurrentMana\":0}}"));
                Assert.True(game.WaitFor(() => (string)server.OfType("equipment_cantrip_state").Last()["items"][0]["state"] == "not_active"));
            }
        }

        [Fact]
        public void CharacterStatsCarryWhatTheServerMessagesSaid()
        {
            using (var server = new Server())
            using (var game = new Game(server.SettingsJson(SocketOn), w => w["character"]["attributes"]["Strength"] = 100))
            {
                var echo = game.Core.EchoFilter;
                // The character, 1342177281, has treeParent 100, King Moss, whose treeParent is 1.
                // King Moss is therefore both patron and monarch, and the character's own record
                // gives rank 3.
                echo.RaiseServer(Decal.Adapter.Message.Parse("{\"type\":63408,\"event\":32,\"allegianceName\":\"Moss Guard\",\"allegianceSize\":3,\"followers\":1,\"records\":[" +
                    "{\"character\":100,\"treeParent\":1,\"name\":\"King Moss\",\"rank\":9,\"race\":1,\"gender\":1}," +
                    "{\"character\":1342177281,\"treeParent\":100,\"name\":\"Mossy Moss\",\"rank\":3,\"race\":1,\"gender\":2}]}"));
                // Qword 7 gives luminanceTotal 90000. Of the dwords, 181 appears under properties
                // and 43 is left out.
                echo.RaiseServer(Decal.Adapter.Message.Parse("{\"type\":63408,\"event\":19,\"properties\":{\"qwords\":[{\"key\":7,\"value\":90000}],\"dwords\":[{\"key\":43,\"value\":7},{\"key\":181,\"value\":2}]}}"));
                echo.RaiseServer(Decal.Adapter.Message.Parse("{\"type\":63408,\"event\":41,\"current\":0,\"titles\":[{\"value\":\"Slayer\"},{\"value\":\"Hunter\"}]}"));
                // Event 41 brings the title list, and event 43 selects title 1, which is reported
                // as currentTitle.
                echo.RaiseServer(Decal.Adapter.Message.Parse("{\"type\":63408,\"event\":43,\"title\":1}"));
                echo.RaiseServer(Decal.Adapter.Message.Parse("{\"type\":719,\"raw\":\"00000000000600000088130000000000002a\"}"));
                Assert.True(game.WaitFor(() => server.OfType("character_stats").Any(), 9000));
                var stats = server.OfType("character_stats").Single();
                Assert.Equal("King Moss", (string)stats["allegiance"]["monarch"]["name"]);
                Assert.Equal("King Moss", (string)stats["allegiance"]["patron"]["name"]);
                Assert.Equal(3, (int)stats["allegiance"]["rank"]);
                Assert.Equal(5000, (long)stats["luminanceEarned"]);
                Assert.Equal(90000, (long)stats["luminanceTotal"]);
                Assert.Equal(1, (int)stats["currentTitle"]);
                Assert.Equal(new[] { "Slayer", "Hunter" }, stats["titles"].Select(t => (string)t));
                Assert.Equal(2, (int)stats["properties"]["181"]);
                Assert.Null(stats["properties"]["43"]);
                Assert.Equal("Specialized", (string)stats["skills"]["warmagic"]["training"]);
                Assert.Equal(150 * 200 + 1 * 30 * 200, (int)stats["maxVitae"]);
            }
        }

        [Fact]
        public void RadarSendsNearbyObjectsAndOneDungeonMapPerDungeon()
        {
            using (var server = new Server())
            using (var game = new Game(server.SettingsJson(SocketOn)))
            {
                Assert.True(game.WaitFor(() => server.OfType("telemetry").Any()));
                // Radar starts only when the server sends start_radar for this character.
                server.Send("{\"player_name\":\"Mossy Moss\",\"command\":\"start_radar\"}");
                Assert.True(game.WaitFor(() => server.OfType("nearby_objects").Any()));
                var nearby = server.OfType("nearby_objects").First();
                Assert.False((bool)nearby["is_dungeon"]);
                Assert.Contains(nearby["objects"], o => (string)o["name"] == "Drudge Skulker" && (string)o["type"] == "Monster");

                // 0x50000001 is 1342177281, the character's own id. Moving it to landcell
                // 0x01D90105 makes the scans report is_dungeon.
                game.Core.World.Change(0x50000001, JObject.Parse("{\"landcell\":\"0x01D90105\"}"));
                Assert.True(game.WaitFor(() => server.OfType("nearby_objects").Any(m => (bool)m["is_dungeon"])));
                // Waits for a second dungeon scan so that the Single below shows the map is sent
                // once per dungeon, keyed by landblock 0x01D90000.
                game.WaitFor(() => server.OfType("nearby_objects").Count(m => (bool)m["is_dungeon"]) > 1);
                var map = server.OfType("dungeon_map").Single();
                Assert.Equal("0x01D90000", (string)map["landblock"]);
                Assert.Equal(2, map["z_levels"].Count());

                server.Send("{\"player_name\":\"Mossy Moss\",\"command\":\"stop_radar\"}");
                Assert.NotNull(game.WaitForLine("[Radar] Stopped"));
                int count = server.OfType("nearby_objects").Count();
                // No further scans may arrive for 1.5 s after the stop.
                game.WaitFor(() => false, 1500);
                Assert.Equal(count, server.OfType("nearby_objects").Count());
            }
        }

        [Fact]
        public void VitalSharingSendsAndReceivesPeerVitals()
        {
            using (var server = new Server())
            using (var game = new Game(server.SettingsJson(SocketOn)))
            {
                Assert.True(game.WaitFor(() => server.OfType("telemetry").Any()));
                game.Type("/mm vitalsharing on");
                // Turning sharing on subscribes once and starts sending this character's vitals.
                Assert.True(game.WaitFor(() => server.OfType("share_vital_update").Any()));
                Assert.Single(server.OfType("share_subscribe"));

                server.Send("{\"type\":\"share_vital_update\",\"character_name\":\"Pal\",\"player_id\":777,\"current_health\":50,\"max_health\":100,\"current_stamina\":80,\"max_stamina\":90,\"current_mana\":10,\"max_mana\":20}");
                server.Send("{\"type\":\"share_cast_success\",\"character_name\":\"Pal\",\"spell_id\":1328,\"target_id\":2002,\"duration_ms\":240000}");
                var vtank = uTank2.VTank.Current;
                // Peer updates reach VTank only as frames run, so each wait step calls Core.Frame.
                // The vitals update and the cast are recorded as two helper calls.
                Assert.True(game.WaitFor(() => { game.Core.Frame(); return vtank.HelperCalls.Count == 2; }));
                Assert.Equal("PlayerUpdate 777 50/100 80/90 10/20", vtank.HelperCalls[0]);
                Assert.Equal("SpellCast 1328 on 2002 for 240000 ms", vtank.HelperCalls[1]);

                // The outgoing cast of spell 1328 at 2002, followed by a "You cast ... on" line,
                // yields one share_cast_success with that target.
                game.Core.EchoFilter.RaiseClient(Decal.Adapter.Message.Parse("{\"type\":63409,\"action\":74,\"target\":2002,\"spell\":1328}"));
                game.Core.GameChat("You cast Imperil Other VI on Drudge Skulker.", 0);
                game.WaitFor(() => false, 100);
                game.Core.GameChat("You cast Major Strength on yourself.", 0);
                Assert.True(game.WaitFor(() => server.OfType("share_cast_success").Any()));
                game.WaitFor(() => false, 300);
                // The self-cast 300 ms later must not add a second one.
                Assert.Equal(2002, (int)server.OfType("share_cast_success").Single()["target_id"]);

                game.Type("/mm vitalsharing overlay");
                var rows = game.Control<VirindiViewService.Controls.HudList>("lstVitals");
                Assert.Equal(2, rows.RowCount);
                // Row 1, column 1 holds Pal's health as current/max.
                Assert.Equal("50/100", ((VirindiViewService.Controls.HudStaticText)rows[1][1]).Text);
                game.Type("/mm vitalsharing overlay");
                // A second overlay command closes the window, so the list is no longer among the
                // open views.
                Assert.Null(game.Control<VirindiViewService.Controls.HudList>("lstVitals"));

                game.Type("/mm vitalsharing off");
                Assert.True(game.WaitFor(() => server.OfType("share_unsubscribe").Any()));
            }
        }

        [Fact]
        public void PriorityQuestsAreStreamedWithTheirCountdown()
        {
            using (var server = new Server())
            using (var game = new Game(server.SettingsJson(SocketOn)))
            {
                // Up to 36 s is allowed for three quest messages. The test expects READY for an
                // available quest, a "6d 2" countdown for the stipend under its friendly name, and
                // no message for maxedquest.
                Assert.True(game.WaitFor(() => server.OfType("quest").Count() >= 3, 36000));
                var quests = server.OfType("quest").Take(3).ToDictionary(q => (string)q["quest"], q => (string)q["countdown"]);
                Assert.Equal("READY", quests["Blank Augmentation Gem"]);
                Assert.StartsWith("6d 2", quests["Overpower Stipend"]);
                Assert.False(quests.ContainsKey("maxedquest"));
            }
        }
    }
}
