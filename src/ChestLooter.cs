/*
 * Drives a chest-looting run as a four-state machine that a Windows Forms timer ticks. StartByName
 * checks its preconditions, records the chest and key ids and starts the timer. On each tick, Step
 * acts on the current state and first re-reads the chest from the world filter by id. Enter moves
 * to the next state and resets the attempt counter, Finish stops and disposes the timer and
 * returns to Idle, and Refuse rejects a start without touching the state. Every status change is
 * raised through StatusChanged, and finishes and refusals also go to chat.
 */
using System;
using System.Linq;
using Decal.Adapter;
using Decal.Adapter.Wrappers;

namespace MosswartMassacre
{
    /// <summary>
    /// Unlocks the nearest chest of a given name with a key from the pack, opens it and moves
    /// each item in it into the pack, one step every DelaySpeed milliseconds on the game thread.
    /// </summary>
    public class ChestLooter
    {
        private enum LootState { Idle, Unlocking, Opening, Looting }

        private readonly CoreManager _core;
        private readonly ChestLooterSettings _settings;
        private System.Windows.Forms.Timer _timer;
        private LootState _state = LootState.Idle;
        /// <summary>
        /// These are object ids rather than object references, so every tick looks the chest up
        /// again and notices when it has left the world filter.
        /// </summary>
        private int _chestId;
        private int _keyId;
        /// <summary>
        /// Counts tries in the current state only, since Enter sets it back to zero.
        /// </summary>
        private int _attempts;
        /// <summary>
        /// Counts the move requests issued in this run and is reported once the chest is seen
        /// empty.
        /// </summary>
        private int _looted;

        public event EventHandler<string> StatusChanged;

        public bool IsRunning => _state != LootState.Idle;

        public ChestLooter(CoreManager core, ChestLooterSettings settings)
        {
            _core = core;
            _settings = settings;
        }

        public void Initialize()
        {
            _settings.Validate();
            SetStatus("Idle");
        }

        public void SetChestName(string chestName) => _settings.ChestName = chestName;

        public void SetKeyName(string keyName) => _settings.KeyName = keyName;

        /// <summary>Starts with the chest and key names from the settings.</summary>
        public bool StartByName() => StartByName(_settings.ChestName, _settings.KeyName);

        /// <summary>Starts looting the nearest chest of this name; false, saying why, when it cannot.</summary>
        public bool StartByName(string chestName, string keyName)
        {
            // The checks run in this order, and a refusal leaves the state and any running timer
            // as they are.
            if (string.IsNullOrWhiteSpace(chestName) || string.IsNullOrWhiteSpace(keyName))
                return Refuse("Chest name and key name must both be set");
            if (!_settings.EnableChests)
                return Refuse("Chests are disabled");
            if (IsRunning)
                return Refuse("Already running");

            var chest = FindNearestChest(chestName);
            if (chest == null)
                return Refuse($"No chest named '{chestName}' nearby");
            var key = Utils.FindItemByName(keyName);
            if (key == null)
                return Refuse($"No key named '{keyName}' in your pack");

            _chestId = chest.Id;
            _keyId = key.Id;
            _looted = 0;
            Enter(LootState.Unlocking, $"Unlocking {chest.Name}");
            // The timer is created on the calling thread, and a Forms timer ticks through that
            // thread's message loop, so Step runs on the thread that started the run.
            _timer = new System.Windows.Forms.Timer { Interval = _settings.DelaySpeed };
            _timer.Tick += (s, e) => Step();
            _timer.Start();
            return true;
        }

        public void Stop()
        {
            if (!IsRunning) return;
            Finish("Stopped");
        }

        private void Step()
        {
            try
            {
                var chest = _core.WorldFilter[_chestId];
                if (chest == null)
                {
                    Finish("Failed: the chest is gone");
                    return;
                }
                switch (_state)
                {
                    case LootState.Unlocking:
                        // An object with no Locked value reads as false here, so a chest without a
                        // lock goes straight to Opening.
                        if (!chest.Values(BoolValueKey.Locked, false))
                        {
                            Enter(LootState.Opening, $"Opening {chest.Name}");
                            // Calling Step at once acts on the new state in this same tick instead
                            // of waiting another interval.
                            Step();
                        }
                        else if (++_attempts > _settings.MaxUnlockAttempts)
                            Finish($"Failed: could not unlock {chest.Name}");
                        else
                        {
                            // With MaxUnlockAttempts 3, ticks one to three apply the key (attempts
                            // 1, 2, 3), and a fourth tick that still finds the chest locked
                            // finishes as failed.
                            Verbose($"Using key on {chest.Name} (attempt {_attempts})");
                            _core.Actions.ApplyItem(_keyId, _chestId);
                        }
                        break;

                    case LootState.Opening:
                        // Opening counts as done only when the game reports this chest as the
                        // opened container, so UseItem is repeated until then, up to
                        // MaxOpenAttempts times.
                        if (_core.Actions.OpenedContainer == _chestId)
                        {
                            Enter(LootState.Looting, $"Looting {chest.Name}");
                            Step();
                        }
                        else if (++_attempts > _settings.MaxOpenAttempts)
                            Finish($"Failed: could not open {chest.Name}");
                        else
                        {
                            Verbose($"Opening {chest.Name} (attempt {_attempts})");
                            _core.Actions.UseItem(_chestId, 0);
                        }
                        break;

                    case LootState.Looting:
                        // The contents are re-read every tick and only the first listed item is
                        // moved per tick, so a chest of 5 items takes 5 ticks plus one more to see
                        // it empty.
                        var items = _core.WorldFilter.GetByContainer(_chestId).ToList();
                        // Test mode only lists the items and finishes without moving anything.
                        if (_settings.TestMode)
                        {
                            foreach (var item in items) PluginCore.WriteToChat($"[ChestLooter] Test mode: would loot {item.Name}");
                            Finish($"Done: test mode, {items.Count} items left in the chest");
                        }
                        else if (items.Count == 0)
                            Finish($"Done: looted {_looted} items");
                        else
                        {
                            Verbose($"Looting {items[0].Name}");
                            _core.Actions.MoveItem(items[0].Id, _core.CharacterFilter.Id, 0, true);
                            _looted++;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception during a tick ends the run and stops the timer, so the same
                // failure is not hit again on every tick.
                Finish("Failed: " + ex.Message);
            }
        }

        private WorldObject FindNearestChest(string chestName)
        {
            var me = Coordinates.Me;
            // Only containers whose name matches exactly, ignoring case, are considered, and
            // objects whose coordinates cannot be read sort last through double.MaxValue rather
            // than being dropped.
            return _core.WorldFilter.GetLandscape()
                .Where(o => o.ObjectClass == ObjectClass.Container && string.Equals(o.Name, chestName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(o => Utils.GetWorldObjectCoordinates(o)?.DistanceToFlat(me) ?? double.MaxValue)
                .FirstOrDefault();
        }

        private void Enter(LootState state, string status)
        {
            _state = state;
            _attempts = 0;
            SetStatus(status);
        }

        private void Finish(string status)
        {
            // The null-conditional calls let Finish run when no timer was created.
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;
            _state = LootState.Idle;
            SetStatus(status);
            PluginCore.WriteToChat("[ChestLooter] " + status);
        }

        private bool Refuse(string reason)
        {
            PluginCore.WriteToChat("[ChestLooter] " + reason);
            SetStatus("Failed: " + reason);
            return false;
        }

        private void Verbose(string message)
        {
            if (_settings.VerboseLogging) PluginCore.WriteToChat("[ChestLooter] " + message);
        }

        private void SetStatus(string status) => StatusChanged?.Invoke(this, status);
    }
}
