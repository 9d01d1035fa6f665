/*
 * Shares this character's vitals, position, debuff cast attempts and debuff cast successes with
 * other clients over WebSocket, and applies the same kinds of message received from peers.
 * Outgoing traffic comes from three sources: a 150 ms Windows Forms timer for vitals, position and
 * item heartbeats; the client-dispatch echo hook for cast attempts; and chat lines beginning "You
 * cast " for successes. Incoming JSON enters through HandleIncomingShareMessage. It updates a
 * static peer table, shared by all instances under _peersLock, and queues calls into vTank that
 * run later inside the RenderFrame handler. The cast fields link the dispatch hook to the chat
 * hook, so that a success is credited to the last recorded attempt. Every hook and the incoming
 * handler return early unless Start has run.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MosswartMassacre
{
    public class VitalSharingTracker : IDisposable
    {
        /// <summary>
        /// Timer period. Vitals are checked on every tick, while OnTick sends position and item
        /// messages only after their own longer intervals.
        /// </summary>
        private const int VitalIntervalMs = 150;
        /// <summary>
        /// Elapsed time must reach 300 ms, so position is considered at most about every second
        /// tick.
        /// </summary>
        private const int PositionIntervalMs = 300;
        /// <summary>
        /// Interval for the item heartbeat, which OnTick and TrySendItemUpdate both check.
        /// </summary>
        private const int ItemIntervalMs = 5000;

        private readonly IPluginLogger _logger;
        private System.Windows.Forms.Timer _timer;
        private bool _active;
        private bool _disposed;

        public bool IsActive => _active;

        /// <summary>
        /// Mutable record of one peer's last known vitals and position. Vital and position messages
        /// fill different fields of the same instance, and HasPosition stays false until a position
        /// message arrives.
        /// </summary>
        public class PeerSnapshot
        {
            public string CharacterName;
            public int CurrentHealth;
            public int MaxHealth;
            public int CurrentStamina;
            public int MaxStamina;
            public int CurrentMana;
            public int MaxMana;
            public double EW;
            public double NS;
            public double Z;
            public double Heading;
            public bool HasPosition;
            public DateTime LastUpdate;
        }

        /// <summary>
        /// Static, so all tracker instances share one table. Keys ignore case, which matches the
        /// case-insensitive self-name checks in the handlers.
        /// </summary>
        private static readonly Dictionary<string, PeerSnapshot> _peers = new Dictionary<string, PeerSnapshot>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _peersLock = new object();

        /// <summary>
        /// Copies the current entries into a new array under the lock. The array is new, but its
        /// elements are the live objects that later messages keep changing.
        /// </summary>
        public static PeerSnapshot[] GetPeerSnapshots()
        {
            lock (_peersLock)
            {
                var arr = new PeerSnapshot[_peers.Count];
                _peers.Values.CopyTo(arr, 0);
                return arr;
            }
        }

        /// <summary>
        /// Builds a fresh snapshot of the local character's vitals only. Position fields stay at
        /// their defaults, HasPosition is false, and the method returns null if any client read
        /// throws.
        /// </summary>
        public static PeerSnapshot GetSelfSnapshot()
        {
            try
            {
                var actions = CoreManager.Current.Actions;
                return new PeerSnapshot
                {
                    CharacterName = CoreManager.Current.CharacterFilter?.Name ?? "",
                    CurrentHealth = actions.Vital[VitalType.CurrentHealth],
                    MaxHealth = actions.Vital[VitalType.MaximumHealth],
                    CurrentStamina = actions.Vital[VitalType.CurrentStamina],
                    MaxStamina = actions.Vital[VitalType.MaximumStamina],
                    CurrentMana = actions.Vital[VitalType.CurrentMana],
                    MaxMana = actions.Vital[VitalType.MaximumMana],
                    LastUpdate = DateTime.UtcNow
                };
            }
            catch
            {
                return null;
            }
        }

        // Network actions queued here run on RenderFrame
        private readonly Queue<Action> _networkActionQueue = new Queue<Action>();
        /// <summary>
        /// Guards _networkActionQueue: Enqueue fills it from the incoming handlers and
        /// Core_RenderFrame drains it.
        /// </summary>
        private readonly object _queueLock = new object();

        /// <summary>
        /// Starting at -1 makes the first comparison in TrySendVitalUpdate see a change, unless the
        /// client itself reports -1.
        /// </summary>
        private int _lastHealth = -1;
        private int _lastMaxHealth = -1;
        private int _lastStamina = -1;
        private int _lastMaxStamina = -1;
        private int _lastMana = -1;
        private int _lastMaxMana = -1;

        /// <summary>
        /// MinValue makes the first elapsed-time checks pass at once.
        /// </summary>
        private DateTime _lastVitalSendUtc = DateTime.MinValue;
        private DateTime _lastPositionSendUtc = DateTime.MinValue;
        private DateTime _lastItemSendUtc = DateTime.MinValue;

        // Debuff detection state
        private static readonly Regex ProcCastRegex = new Regex(@"^You cast (?<spellName>.+) on .+\.?$", RegexOptions.Compiled);
        /// <summary>
        /// IsDebuffSpell counts a spell as a debuff if its name contains any of these substrings,
        /// compared without regard to case.
        /// </summary>
        private static readonly string[] DebuffNameTokens = new[]
        {
            "Vulnerability", "Imperil", "Succumb", "Weakness", "Feeblemind",
            "Dispirit", "Impotence", "Slowness", "Clumsiness", "Frailty",
            "Bafflement", "Tranquility", "Fire Vulnerability", "Cold Vulnerability",
            "Acid Vulnerability", "Lightning Vulnerability", "Blade Vulnerability",
            "Pierce Vulnerability", "Bludgeon Vulnerability", "Defenselessness", "Open Mind"
        };

        /// <summary>
        /// Time, spell and target of the last debuff attempt seen in outgoing traffic. They drive
        /// duplicate suppression in the dispatch hook and tell the chat hook which spell a "You
        /// cast" line belongs to.
        /// </summary>
        private DateTime _lastCastAttempt = DateTime.MinValue;
        private DateTime _lastCastSuccess = DateTime.MinValue;
        private int _lastAttemptedSpellId = 0;
        private int _lastAttemptedTarget = 0;
        /// <summary>
        /// Spell of the last credited success. Together with _lastCastSuccess it drops a repeat
        /// credit that comes within 50 ms.
        /// </summary>
        private int _lastCastSuccessSpellId = 0;

        /// <summary>
        /// Name-to-id map shared by all instances. It is built on the first name lookup and reused
        /// afterward.
        /// </summary>
        private static Dictionary<string, int> _spellNameCache;

        public VitalSharingTracker(IPluginLogger logger)
        {
            _logger = logger;
        }

        public void Start()
        {
            // A failure to subscribe the hooks is logged, but the timer still starts and the
            // tracker still counts as active.
            if (_active) return;
            _active = true;

            try
            {
                CoreManager.Current.EchoFilter.ClientDispatch += EchoFilter_ClientDispatch;
                CoreManager.Current.ChatBoxMessage += Core_ChatBoxMessage;
                CoreManager.Current.RenderFrame += Core_RenderFrame;
            }
            catch (Exception ex)
            {
                _logger?.Log("[VitalShare] Hook subscribe error: " + ex.Message);
            }

            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = VitalIntervalMs;
            _timer.Tick += OnTick;
            _timer.Start();

            // Announce subscription
            WebSocket.SendVitalShareAsync(new
            {
                type = "share_subscribe",
                timestamp = DateTime.UtcNow.ToString("o"),
                character_name = SafeCharacterName(),
                player_id = SafePlayerId(),
                tags = GetTagsArray()
            });

            _logger?.Log("[VitalShare] Started vital sharing tracker");
        }

        public void Stop()
        {
            if (!_active) return;
            _active = false;

            try
            {
                // Unsubscribe failures are ignored, so the timer is still torn down and the
                // unsubscribe message is still sent.
                CoreManager.Current.EchoFilter.ClientDispatch -= EchoFilter_ClientDispatch;
                CoreManager.Current.ChatBoxMessage -= Core_ChatBoxMessage;
                CoreManager.Current.RenderFrame -= Core_RenderFrame;
            }
            catch { }

            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= OnTick;
                _timer.Dispose();
                _timer = null;
            }

            // Peer actions queued before the stop are dropped, not replayed after a restart.
            lock (_queueLock) _networkActionQueue.Clear();

            // Announce unsubscription
            try
            {
                // Sent after _active is cleared; the wrapper keeps a send exception from escaping
                // Stop.
                WebSocket.SendVitalShareAsync(new
                {
                    type = "share_unsubscribe",
                    timestamp = DateTime.UtcNow.ToString("o"),
                    character_name = SafeCharacterName()
                });
            }
            catch { }

            _logger?.Log("[VitalShare] Stopped vital sharing tracker");
        }

        // =====================================================================
        // Incoming share messages
        // =====================================================================
        public void HandleIncomingShareMessage(string rawJson)
        {
            // Messages that arrive while stopped are ignored entirely, including peer table
            // updates.
            if (!_active) return;

            try
            {
                // Parse and conversion errors are caught below and logged. A type not listed in
                // the switch falls through and does nothing.
                var root = JObject.Parse(rawJson);
                string type = (string)root["type"];
                if (string.IsNullOrEmpty(type)) return;

                switch (type)
                {
                    case "share_vital_update":
                        HandleShareVitalUpdate(root);
                        break;
                    case "share_cast_attempt":
                        HandleShareCastAttempt(root);
                        break;
                    case "share_cast_success":
                        HandleShareCastSuccess(root);
                        break;
                    case "share_position_update":
                        HandleSharePositionUpdate(root);
                        break;
                    case "share_item_update":
                        // Item inventory is accepted but not used
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger?.Log("[VitalShare] HandleIncomingShareMessage error: " + ex.Message);
            }
        }

        private void HandleShareVitalUpdate(JObject root)
        {
            // Messages carrying this character's own name are dropped. If both the incoming name
            // and the local name read as empty, they match, and the message is dropped too.
            string incomingName = (string)root["character_name"] ?? "";
            if (incomingName.Equals(SafeCharacterName(), StringComparison.OrdinalIgnoreCase)) return;

            int playerId = (int?)root["player_id"] ?? 0;
            int curH = (int?)root["current_health"] ?? 0;
            int maxH = (int?)root["max_health"] ?? 0;
            int curS = (int?)root["current_stamina"] ?? 0;
            int maxS = (int?)root["max_stamina"] ?? 0;
            int curM = (int?)root["current_mana"] ?? 0;
            int maxM = (int?)root["max_mana"] ?? 0;

            // Missing numbers become 0. A message with no player_id or a zero max health is
            // discarded before it touches the peer table.
            if (playerId == 0 || maxH == 0) return;

            // Update peer snapshot
            lock (_peersLock)
            {
                // The entry is created on first sight, so a vitals message that comes before any
                // position message still registers the peer.
                if (!_peers.TryGetValue(incomingName, out var peer))
                {
                    peer = new PeerSnapshot { CharacterName = incomingName };
                    _peers[incomingName] = peer;
                }
                peer.CurrentHealth = curH;
                peer.MaxHealth = maxH;
                peer.CurrentStamina = curS;
                peer.MaxStamina = maxS;
                peer.CurrentMana = curM;
                peer.MaxMana = maxM;
                peer.LastUpdate = DateTime.UtcNow;
            }

            // The vTank call is deferred to RenderFrame. The lambda captures this call's locals,
            // so it keeps this message's values even if newer messages arrive before the frame
            // runs.
            Enqueue(() =>
            {
                try
                {
                    // vTank.Instance is checked when the action runs, not when it is queued.
                    if (vTank.Instance == null) return;
                    var info = new uTank2.sPlayerInfoUpdate
                    {
                        PlayerID = playerId,
                        HasHealthInfo = true,
                        HasManaInfo = true,
                        HasStamInfo = true,
                        curHealth = curH,
                        curMana = curM,
                        curStam = curS,
                        maxHealth = maxH,
                        maxMana = maxM,
                        maxStam = maxS
                    };
                    vTank.Instance.HelperPlayerUpdate(info);
                }
                catch (Exception ex)
                {
                    _logger?.Log("[VitalShare] HelperPlayerUpdate error: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Position messages only update the peer table and queue nothing. Missing coordinates
        /// become 0, and HasPosition is set anyway.
        /// </summary>
        private void HandleSharePositionUpdate(JObject root)
        {
            string name = (string)root["character_name"] ?? "";
            if (string.IsNullOrEmpty(name)) return;

            // Skip our own character
            string selfName = SafeCharacterName();
            if (name.Equals(selfName, StringComparison.OrdinalIgnoreCase)) return;

            double ew = (double?)root["ew"] ?? 0;
            double ns = (double?)root["ns"] ?? 0;
            double z = (double?)root["z"] ?? 0;
            double heading = (double?)root["heading"] ?? 0;

            lock (_peersLock)
            {
                if (!_peers.TryGetValue(name, out var peer))
                {
                    peer = new PeerSnapshot { CharacterName = name };
                    _peers[name] = peer;
                }
                peer.EW = ew;
                peer.NS = ns;
                peer.Z = z;
                peer.Heading = heading;
                peer.HasPosition = true;
                peer.LastUpdate = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Skill arrives as a double and is truncated for LogCastAttempt; for example, 312.8
        /// becomes 312.
        /// </summary>
        private void HandleShareCastAttempt(JObject root)
        {
            string incomingName = (string)root["character_name"] ?? "";
            if (incomingName.Equals(SafeCharacterName(), StringComparison.OrdinalIgnoreCase)) return;

            int spellId = (int?)root["spell_id"] ?? 0;
            int target = (int?)root["target_id"] ?? 0;
            double skill = (double?)root["skill"] ?? 0;

            if (spellId == 0 || target == 0) return;

            Enqueue(() =>
            {
                try
                {
                    if (vTank.Instance == null) return;
                    // The target must be an object that this client reports as valid at run time,
                    // otherwise the shared attempt is dropped.
                    if (!CoreManager.Current.Actions.IsValidObject(target)) return;
                    vTank.Instance.LogCastAttempt(spellId, target, (int)skill);
                }
                catch (Exception ex)
                {
                    _logger?.Log("[VitalShare] LogCastAttempt error: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// duration_ms defaults to 0 when absent. LogSpellCast takes the target first and the spell
        /// second, the reverse of LogCastAttempt.
        /// </summary>
        private void HandleShareCastSuccess(JObject root)
        {
            string incomingName = (string)root["character_name"] ?? "";
            if (incomingName.Equals(SafeCharacterName(), StringComparison.OrdinalIgnoreCase)) return;

            int spellId = (int?)root["spell_id"] ?? 0;
            int target = (int?)root["target_id"] ?? 0;
            int duration = (int?)root["duration_ms"] ?? 0;

            if (spellId == 0 || target == 0) return;

            Enqueue(() =>
            {
                try
                {
                    if (vTank.Instance == null) return;
                    if (!CoreManager.Current.Actions.IsValidObject(target)) return;
                    vTank.Instance.LogSpellCast(target, spellId, duration);
                }
                catch (Exception ex)
                {
                    _logger?.Log("[VitalShare] LogSpellCast error: " + ex.Message);
                }
            });
        }

        private void Enqueue(Action action)
        {
            lock (_queueLock)
            {
                _networkActionQueue.Enqueue(action);
            }
        }

        /// <summary>
        /// Drains the whole queue each frame, holding the lock only to dequeue, so actions run
        /// outside it. An action queued during the drain runs in the same frame, and a failing
        /// action is logged without stopping the drain.
        /// </summary>
        private void Core_RenderFrame(object sender, EventArgs e)
        {
            if (!_active) return;

            while (true)
            {
                Action action = null;
                lock (_queueLock)
                {
                    if (_networkActionQueue.Count == 0) break;
                    action = _networkActionQueue.Dequeue();
                }

                try
                {
                    action?.Invoke();
                }
                catch (Exception ex)
                {
                    _logger?.Log("[VitalShare] Queued action error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Vitals are evaluated on every tick. Position and item sends are first gated here by
        /// their intervals, and then each Try method applies its own check.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            if (!_active) return;

            try
            {
                TrySendVitalUpdate(false);
                var now = DateTime.UtcNow;
                if (now - _lastPositionSendUtc >= TimeSpan.FromMilliseconds(PositionIntervalMs))
                    TrySendPositionUpdate(false);
                if (now - _lastItemSendUtc >= TimeSpan.FromMilliseconds(ItemIntervalMs))
                    TrySendItemUpdate(false);
            }
            catch (Exception ex)
            {
                _logger?.Log("[VitalShare] OnTick error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends when force is set, when any of the six values differs from the last sent set, or
        /// when more than 3 s have passed since the last send. For example, health dropping from
        /// 500 to 480 sends at once, while unchanged vitals still go out about every 3 s. The
        /// last-sent values are stored before the send call.
        /// </summary>
        private void TrySendVitalUpdate(bool force)
        {
            try
            {
                var actions = CoreManager.Current.Actions;
                int curH = actions.Vital[VitalType.CurrentHealth];
                int maxH = actions.Vital[VitalType.MaximumHealth];
                int curS = actions.Vital[VitalType.CurrentStamina];
                int maxS = actions.Vital[VitalType.MaximumStamina];
                int curM = actions.Vital[VitalType.CurrentMana];
                int maxM = actions.Vital[VitalType.MaximumMana];

                bool changed = curH != _lastHealth || maxH != _lastMaxHealth ||
                               curS != _lastStamina || maxS != _lastMaxStamina ||
                               curM != _lastMana || maxM != _lastMaxMana;

                bool periodic = DateTime.UtcNow - _lastVitalSendUtc > TimeSpan.FromSeconds(3);

                if (!force && !changed && !periodic) return;

                _lastHealth = curH; _lastMaxHealth = maxH;
                _lastStamina = curS; _lastMaxStamina = maxS;
                _lastMana = curM; _lastMaxMana = maxM;
                _lastVitalSendUtc = DateTime.UtcNow;

                WebSocket.SendVitalShareAsync(new
                {
                    type = "share_vital_update",
                    timestamp = DateTime.UtcNow.ToString("o"),
                    character_name = SafeCharacterName(),
                    player_id = SafePlayerId(),
                    tags = GetTagsArray(),
                    current_health = curH,
                    max_health = maxH,
                    current_stamina = curS,
                    max_stamina = maxS,
                    current_mana = curM,
                    max_mana = maxM
                });
            }
            catch (Exception ex)
            {
                _logger?.Log("[VitalShare] TrySendVitalUpdate error: " + ex.Message);
            }
        }

        /// <summary>
        /// Change thresholds are 0.00001 in EW or NS, 0.1 in Z and 0.5 in heading, with a heartbeat
        /// after 10 s otherwise. _lastPositionSendUtc moves only on a send, so while the player
        /// stands still OnTick's 300 ms gate passes on most ticks and this method returns early.
        /// </summary>
        private void TrySendPositionUpdate(bool force)
        {
            try
            {
                var coords = Coordinates.Me;
                double heading = CoreManager.Current.Actions.Heading;

                bool changed = Math.Abs(coords.EW - _lastEW) > 0.00001 ||
                               Math.Abs(coords.NS - _lastNS) > 0.00001 ||
                               Math.Abs(coords.Z - _lastZ) > 0.1 ||
                               Math.Abs(heading - _lastHeading) > 0.5;

                bool periodic = DateTime.UtcNow - _lastPositionSendUtc > TimeSpan.FromSeconds(10);

                if (!force && !changed && !periodic) return;

                _lastEW = coords.EW;
                _lastNS = coords.NS;
                _lastZ = coords.Z;
                _lastHeading = heading;
                _lastPositionSendUtc = DateTime.UtcNow;

                WebSocket.SendVitalShareAsync(new
                {
                    type = "share_position_update",
                    timestamp = DateTime.UtcNow.ToString("o"),
                    character_name = SafeCharacterName(),
                    player_id = SafePlayerId(),
                    tags = GetTagsArray(),
                    ew = Math.Round(coords.EW, 7),
                    ns = Math.Round(coords.NS, 7),
                    z = Math.Round(coords.Z, 2),
                    heading = Math.Round(heading, 1)
                });
            }
            catch (Exception ex)
            {
                _logger?.Log("[VitalShare] TrySendPositionUpdate error: " + ex.Message);
            }
        }

        /// <summary>
        /// Last sent position and heading, starting at 0. The first call sends anyway through the
        /// periodic check, because _lastPositionSendUtc starts at MinValue.
        /// </summary>
        private double _lastEW, _lastNS, _lastZ, _lastHeading;

        /// <summary>
        /// Sends identity and tags only, with no item data. The 5 s check repeats the interval
        /// OnTick already applies.
        /// </summary>
        private void TrySendItemUpdate(bool force)
        {
            try
            {
                if (!force && DateTime.UtcNow - _lastItemSendUtc < TimeSpan.FromSeconds(5)) return;
                _lastItemSendUtc = DateTime.UtcNow;

                WebSocket.SendVitalShareAsync(new
                {
                    type = "share_item_update",
                    timestamp = DateTime.UtcNow.ToString("o"),
                    character_name = SafeCharacterName(),
                    player_id = SafePlayerId(),
                    tags = GetTagsArray()
                });
            }
            catch (Exception ex)
            {
                _logger?.Log("[VitalShare] TrySendItemUpdate error: " + ex.Message);
            }
        }

        private void EchoFilter_ClientDispatch(object sender, NetworkMessageEventArgs e)
        {
            if (!_active) return;
            try
            {
                // Only outgoing messages of type 0xF7B1 whose action field is 0x4A are examined;
                // for those, the target and spell fields are read.
                if (e.Message.Type != 0xF7B1) return;
                int action = e.Message.Value<int>("action");
                if (action != 0x4A) return;

                int target = e.Message.Value<int>("target");
                int spellId = e.Message.Value<int>("spell");

                // The same spell on the same target within 1200 ms of the last recorded attempt is
                // ignored. Attempts at 0 ms and 900 ms send once; a third at 1300 ms sends again.
                if (_lastAttemptedSpellId == spellId && _lastAttemptedTarget == target &&
                    (DateTime.UtcNow - _lastCastAttempt) < TimeSpan.FromMilliseconds(1200))
                    return;

                // Non-debuff spells leave the attempt fields untouched, so they never affect which
                // spell a later chat line is credited to.
                if (!IsDebuffSpell(spellId)) return;

                // Reads the caster's current effective skill for the spell's school at send time.
                double skill = GetEffectiveSkillForSpell(spellId);
                _lastCastAttempt = DateTime.UtcNow;
                _lastAttemptedSpellId = spellId;
                _lastAttemptedTarget = target;

                WebSocket.SendVitalShareAsync(new
                {
                    type = "share_cast_attempt",
                    timestamp = DateTime.UtcNow.ToString("o"),
                    character_name = SafeCharacterName(),
                    player_id = SafePlayerId(),
                    tags = GetTagsArray(),
                    spell_id = spellId,
                    target_id = target,
                    skill = skill
                });
            }
            catch (Exception ex)
            {
                _logger?.Log("[VitalShare] EchoFilter_ClientDispatch error: " + ex.Message);
            }
        }

        private void Core_ChatBoxMessage(object sender, ChatTextInterceptEventArgs e)
        {
            if (!_active) return;
            try
            {
                // The prefix check is case-sensitive; any other chat line is ignored.
                if (!e.Text.StartsWith("You cast ")) return;

                int spellId;
                int target;

                // Once any attempt has been recorded, the next "You cast" line is credited to the
                // last attempted spell and target, once. The regex path only runs before the first
                // attempt.
                if (_lastAttemptedSpellId != 0)
                {
                    // A credit for the same spell within 50 ms of the previous one is dropped.
                    if (_lastCastSuccessSpellId == _lastAttemptedSpellId &&
                        (DateTime.UtcNow - _lastCastSuccess) < TimeSpan.FromMilliseconds(50))
                        return;
                    // The last attempt was already credited; a later cast line is another spell.
                    if (_lastCastSuccess >= _lastCastAttempt) return;

                    if (!IsDebuffSpell(_lastAttemptedSpellId)) return;
                    spellId = _lastAttemptedSpellId;
                    target = _lastAttemptedTarget;
                }
                else
                {
                    // The greedy group backtracks to the last " on " that still leaves a target,
                    // so "You cast Imperil Other on Target." yields "Imperil Other".
                    var match = ProcCastRegex.Match(e.Text);
                    if (!match.Success) return;
                    string spellName = match.Groups["spellName"].Value;
                    spellId = GetSpellIdByName(spellName);
                    if (spellId == 0) return;
                    if (!IsDebuffSpell(spellId)) return;
                    if (_lastCastSuccessSpellId == spellId &&
                        (DateTime.UtcNow - _lastCastSuccess) < TimeSpan.FromMilliseconds(50))
                        return;
                    // The target is the current selection when the line arrives; with nothing
                    // selected, the line is ignored.
                    target = CoreManager.Current.Actions.CurrentSelection;
                    if (target == 0) return;
                }

                // Recording the success here is what makes the _lastCastSuccess >=
                // _lastCastAttempt check reject later lines until a new attempt is recorded.
                _lastCastSuccess = DateTime.UtcNow;
                _lastCastSuccessSpellId = spellId;
                // Looked up from the spell table; 0 when the spell is unknown.
                int duration = GetSpellDurationMs(spellId);

                WebSocket.SendVitalShareAsync(new
                {
                    type = "share_cast_success",
                    timestamp = DateTime.UtcNow.ToString("o"),
                    character_name = SafeCharacterName(),
                    player_id = SafePlayerId(),
                    tags = GetTagsArray(),
                    spell_id = spellId,
                    target_id = target,
                    duration_ms = duration
                });
            }
            catch (Exception ex)
            {
                _logger?.Log("[VitalShare] Core_ChatBoxMessage error: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks the id up in the client spell table and matches the name against DebuffNameTokens.
        /// An unknown id, a missing table or any exception counts as not a debuff.
        /// </summary>
        private bool IsDebuffSpell(int spellId)
        {
            try
            {
                var spell = CoreManager.Current.Filter<Decal.Filters.FileService>()?.SpellTable?.GetById(spellId);
                if (spell == null) return false;
                string name = spell.Name ?? "";
                foreach (var token in DebuffNameTokens)
                {
                    if (name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// On first use, scans ids 1 through 9999 and keeps the first id seen for each name, so the
        /// lowest id wins when names repeat. Lookups ignore case, and an unknown name returns 0.
        /// </summary>
        private int GetSpellIdByName(string name)
        {
            try
            {
                if (_spellNameCache == null)
                {
                    _spellNameCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    var fs = CoreManager.Current.Filter<Decal.Filters.FileService>();
                    if (fs?.SpellTable == null) return 0;
                    for (int id = 1; id < 10000; id++)
                    {
                        try
                        {
                            var s = fs.SpellTable.GetById(id);
                            if (s != null && !string.IsNullOrEmpty(s.Name) && !_spellNameCache.ContainsKey(s.Name))
                                _spellNameCache[s.Name] = id;
                        }
                        catch { }
                    }
                }
                return _spellNameCache.TryGetValue(name, out int spellId) ? spellId : 0;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// The table duration is multiplied by 1000 and truncated; for example, 120.5 gives 120500.
        /// Returns 0 when the spell is unknown or the read fails.
        /// </summary>
        private int GetSpellDurationMs(int spellId)
        {
            try
            {
                var spell = CoreManager.Current.Filter<Decal.Filters.FileService>()?.SpellTable?.GetById(spellId);
                if (spell == null) return 0;
                return (int)(spell.Duration * 1000.0);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Picks the effective skill by the string name of the spell's school. Schools other than
        /// the five listed fall back to item enchantment, and any failure yields 0.
        /// </summary>
        private double GetEffectiveSkillForSpell(int spellId)
        {
            try
            {
                var spell = CoreManager.Current.Filter<Decal.Filters.FileService>()?.SpellTable?.GetById(spellId);
                if (spell == null) return 0;

                var cf = CoreManager.Current.CharacterFilter;
                switch (spell.School.ToString())
                {
                    case "CreatureEnchantment": return cf.EffectiveSkill[CharFilterSkillType.CreatureEnchantment];
                    case "ItemEnchantment": return cf.EffectiveSkill[CharFilterSkillType.ItemEnchantment];
                    case "LifeMagic": return cf.EffectiveSkill[CharFilterSkillType.LifeMagic];
                    case "WarMagic": return cf.EffectiveSkill[CharFilterSkillType.WarMagic];
                    case "VoidMagic": return cf.EffectiveSkill[CharFilterSkillType.VoidMagic];
                    default: return cf.EffectiveSkill[CharFilterSkillType.ItemEnchantment];
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Never throws; the handlers compare against this value and every outgoing message sends
        /// it.
        /// </summary>
        private string SafeCharacterName()
        {
            try { return CoreManager.Current.CharacterFilter.Name ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Returns 0 on failure. A receiving HandleShareVitalUpdate discards vital updates whose
        /// player_id is 0.
        /// </summary>
        private int SafePlayerId()
        {
            try { return CoreManager.Current.CharacterFilter.Id; }
            catch { return 0; }
        }

        /// <summary>
        /// Returns zero or one tag from settings. A blank or unreadable tag sends an empty array,
        /// not null.
        /// </summary>
        private string[] GetTagsArray()
        {
            try
            {
                string tag = PluginSettings.Instance.CharTag;
                if (string.IsNullOrWhiteSpace(tag)) return new string[0];
                return new[] { tag };
            }
            catch { return new string[0]; }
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
