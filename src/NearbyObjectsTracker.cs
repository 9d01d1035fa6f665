/*
 * Once a second, while started, a Windows Forms timer reads the player's position and the
 * landscape objects around it, builds an anonymous payload, serializes it to JSON and sends it
 * over WebSocket as a nearby_objects message. Before each snapshot the tick checks whether the
 * player's landblock has changed. On a change it re-evaluates whether the player is in a dungeon,
 * and if so it asks DungeonMapReader for a map and sends it when one is returned. The resulting
 * _inDungeon flag is state shared between the two steps: until the next change, it decides whether
 * objects are reported by local x/y/z or by EW/NS map coordinates. Start and Stop ignore repeated
 * calls, and Dispose stops the tracker once.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Newtonsoft.Json;

namespace MosswartMassacre
{
    /// <summary>
    /// Tracks nearby world objects (monsters, players, NPCs) once per second
    /// and streams them to the web server via WebSocket.
    /// </summary>
    public class NearbyObjectsTracker : IDisposable
    {
        /// <summary>
        /// Timer period in milliseconds; each tick does at most one landblock check and one
        /// snapshot send.
        /// </summary>
        private const int PollIntervalMs = 1000;

        private readonly IPluginLogger _logger;
        private readonly DungeonMapReader _dungeonMapReader;
        private System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Guards Start and Stop so that repeated calls to either are ignored.
        /// </summary>
        private bool _active;
        private bool _disposed;
        /// <summary>
        /// Upper 16 bits of the last seen landcell. Start resets it to 0, so the first tick counts
        /// as a transition unless the current masked value is also 0.
        /// </summary>
        private uint _lastLandblock;
        /// <summary>
        /// Written only when the landblock changes and read by BuildNearbyObjectsPayload, so it
        /// keeps its value between changes.
        /// </summary>
        private bool _inDungeon;

        public bool IsActive => _active;

        public NearbyObjectsTracker(IPluginLogger logger)
        {
            _logger = logger;
            _dungeonMapReader = new DungeonMapReader(logger);
        }

        public void Start()
        {
            // Resetting the landblock and dungeon fields below makes a restarted tracker
            // re-evaluate dungeon state on its first tick.
            if (_active) return;
            _active = true;
            _lastLandblock = 0;
            _inDungeon = false;

            // A new timer is built on every Start because Stop disposes the old one and nulls the
            // field. A Windows Forms timer raises Tick on the thread that created it.
            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = PollIntervalMs;
            _timer.Tick += OnTick;
            _timer.Start();

            _logger?.Log("[Radar] Started nearby objects tracker");
        }

        public void Stop()
        {
            if (!_active) return;
            _active = false;

            // The timer is stopped, unhooked and released, and the field is cleared so that a
            // later Start builds a fresh timer.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= OnTick;
                _timer.Dispose();
                _timer = null;
            }

            _logger?.Log("[Radar] Stopped nearby objects tracker");
        }

        /// <summary>
        /// This handler is async void because it is an event handler, so every exception must be
        /// caught here. The dungeon check is awaited first so that the payload built afterward sees
        /// the updated _inDungeon.
        /// </summary>
        private async void OnTick(object sender, EventArgs e)
        {
            try
            {
                await CheckDungeonTransition();

                var payload = BuildNearbyObjectsPayload();
                // Null means the character data could not be read or the build failed; this tick
                // then sends nothing.
                if (payload == null) return;

                string json = JsonConvert.SerializeObject(payload);
                await WebSocket.SendNearbyObjectsAsync(json);
            }
            catch (Exception ex)
            {
                _logger?.Log("[Radar] Tick error: " + ex.Message);
            }
        }

        private async System.Threading.Tasks.Task CheckDungeonTransition()
        {
            uint landcell = Utils.GetPlayerLandcell();
            // The mask keeps the upper 16 bits: a landcell of 0x12340105 gives 0x12340000, so
            // moving between cells of one landblock is not a transition.
            uint currentLb = landcell & 0xFFFF0000;
            if (currentLb == _lastLandblock) return;
            _lastLandblock = currentLb;

            // Recomputed on every landblock change, so leaving a dungeon clears the flag even
            // though no map is sent.
            _inDungeon = _dungeonMapReader.IsDungeon(landcell);

            if (_inDungeon)
            {
                string playerName = Decal.Adapter.CoreManager.Current.CharacterFilter.Name;
                var payload = _dungeonMapReader.ReadDungeonMap(landcell, playerName);
                if (payload != null)
                {
                    // A send failure is logged and swallowed. _lastLandblock is already updated,
                    // so the map is not tried again until the landblock changes.
                    try
                    {
                        string json = JsonConvert.SerializeObject(payload);
                        _logger?.Log($"[Radar] Sending dungeon_map ({json.Length} bytes) for 0x{currentLb:X8}");
                        await WebSocket.SendDungeonMapAsync(json);
                        _logger?.Log("[Radar] dungeon_map sent successfully");
                    }
                    catch (Exception ex)
                    {
                        _logger?.Log("[Radar] dungeon_map send failed: " + ex.Message);
                    }
                }
                else
                {
                    _logger?.Log($"[Radar] ReadDungeonMap returned null for 0x{currentLb:X8} (already cached or not a dungeon)");
                }
            }
        }

        /// <summary>
        /// Returns an anonymous object whose property names become the JSON keys when Json.NET
        /// serializes it. Null tells OnTick to skip the tick.
        /// </summary>
        private object BuildNearbyObjectsPayload()
        {
            try
            {
                string playerName;
                int playerId;
                double heading;
                // If the character name, id or heading cannot be read, the whole snapshot is
                // skipped instead of being sent without identity.
                try
                {
                    playerName = CoreManager.Current.CharacterFilter.Name;
                    playerId = CoreManager.Current.CharacterFilter.Id;
                    heading = CoreManager.Current.Actions.Heading;
                }
                catch
                {
                    return null;
                }

                var coords = Coordinates.Me;
                var pos = Utils.GetPlayerPosition();
                uint landcell = Utils.GetPlayerLandcell();
                uint currentLandblock = landcell & 0xFFFF0000;

                var objects = new List<object>();

                // The using block disposes the landscape collection once enumeration ends.
                using (var landscape = CoreManager.Current.WorldFilter.GetLandscape())
                {
                    foreach (WorldObject obj in landscape)
                    {
                        // Each object has its own try block, so an object that throws is dropped
                        // without losing the rest of the list.
                        try
                        {
                            // The player itself and objects that the client does not report as
                            // valid are left out.
                            if (obj.Id == playerId) continue;
                            if (!CoreManager.Current.Actions.IsValidObject(obj.Id)) continue;

                            int isDead = 0;
                            // A failed read counts as 0; any nonzero value at this key excludes
                            // the object.
                            try { isDead = obj.Values((LongValueKey)218103818, 0); } catch { }
                            if (isDead != 0) continue;

                            // ClassifyObject returns null for classes it does not map, and those
                            // objects are skipped.
                            string type = ClassifyObject(obj.ObjectClass);
                            if (type == null) continue;

                            // Dungeon entries carry local world positions rounded to 2 places,
                            // with ew/ns/z set to 0. A zero vector is treated as a failed lookup
                            // and skipped.
                            if (_inDungeon)
                            {
                                var wpos = Utils.GetWorldObjectPosition(obj.Id);
                                if (wpos == System.Numerics.Vector3.Zero) continue;
                                objects.Add(new
                                {
                                    id = obj.Id,
                                    name = obj.Name,
                                    type = type,
                                    ew = 0.0,
                                    ns = 0.0,
                                    z = 0.0,
                                    local_x = Math.Round(wpos.X, 2),
                                    local_y = Math.Round(wpos.Y, 2),
                                    local_z = Math.Round(wpos.Z, 2)
                                });
                            }
                            else
                            {
                                // Outdoor entries carry ew/ns rounded to 7 places and z rounded to
                                // 2. A null result, or EW and NS both exactly 0, is treated as
                                // unknown and skipped.
                                var oc = Utils.GetWorldObjectCoordinates(obj);
                                if (oc == null || (oc.EW == 0 && oc.NS == 0)) continue;
                                objects.Add(new
                                {
                                    id = obj.Id,
                                    name = obj.Name,
                                    type = type,
                                    ew = Math.Round(oc.EW, 7),
                                    ns = Math.Round(oc.NS, 7),
                                    z = Math.Round(oc.Z, 2)
                                });
                            }
                        }
                        catch { }
                    }
                }

                // Map coordinates and local x/y/z are both always included for the player.
                // is_dungeon carries the same flag that chose the object format, and the landblock
                // is the masked value as eight hex digits.
                return new
                {
                    type = "nearby_objects",
                    character_name = playerName,
                    timestamp = DateTime.UtcNow.ToString("o"),
                    ew = Math.Round(coords.EW, 7),
                    ns = Math.Round(coords.NS, 7),
                    z = Math.Round(coords.Z, 2),
                    heading = Math.Round(heading, 1),
                    is_dungeon = _inDungeon,
                    landblock = landcell == 0 ? "0x00000000" : string.Format("0x{0:X8}", currentLandblock),
                    local_x = Math.Round(pos.X, 2),
                    local_y = Math.Round(pos.Y, 2),
                    local_z = Math.Round(pos.Z, 2),
                    objects = objects
                };
            }
            catch (Exception ex)
            {
                _logger?.Log("[Radar] Build payload error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Maps the eight object classes the radar reports to type strings; any other class yields
        /// null.
        /// </summary>
        private static string ClassifyObject(ObjectClass oc)
        {
            switch (oc)
            {
                case ObjectClass.Monster: return "Monster";
                case ObjectClass.Player: return "Player";
                case ObjectClass.Npc: return "NPC";
                case ObjectClass.Vendor: return "Vendor";
                case ObjectClass.Portal: return "Portal";
                case ObjectClass.Corpse: return "Corpse";
                case ObjectClass.Container: return "Container";
                case ObjectClass.Door: return "Door";
                default: return null;
            }
        }

        /// <summary>
        /// _disposed makes a second Dispose do nothing; Stop already ignores repeat calls through
        /// _active.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }
}
