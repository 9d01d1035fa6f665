/*
 * Tracks whether the cantrips on the character's equipped items are running and streams a per-item
 * snapshot of that state and estimated mana over the WebSocket. Object, enchantment and mana
 * events from the world filter only record when an item's mana value was last refreshed and call
 * RequestRefresh. RequestRefresh restarts a 250 ms timer, so a burst of events collapses into one
 * SendSnapshot. SendSnapshot rebuilds every item from current inventory and spell data. The
 * timestamp dictionary is the only state carried between snapshots: it anchors the burn estimate
 * and marks items as worth refreshing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Decal.Interop.Filters;

namespace MosswartMassacre
{
    internal sealed class EquipmentCantripStateTracker : IDisposable
    {
        /// <summary>
        /// Per-item result of RecalculateState. Unknown means the item has no ID data yet.
        /// NotActivatable items have no spells or no maximum mana and are left out of the snapshot.
        /// </summary>
        private enum EquipmentCantripItemState
        {
            Unknown,
            NotActivatable,
            Active,
            NotActive
        }

        private readonly IPluginLogger _logger;
        private readonly System.Windows.Forms.Timer _debounceTimer;
        /// <summary>
        /// Maps item id to the UTC time its CurrentMana value was last known fresh.
        /// CalculateCurrentMana counts burned mana from this time, and a key being present also
        /// makes an item relevant for refreshes.
        /// </summary>
        private readonly Dictionary<int, DateTime> _lastManaUpdateByItemId = new Dictionary<int, DateTime>();

        internal EquipmentCantripStateTracker(IPluginLogger logger)
        {
            _logger = logger;
            // This is a Windows Forms timer, so Tick runs on the thread that pumps messages, the
            // same one that delivers the Decal events. The handlers and the dictionary therefore
            // need no locking.
            _debounceTimer = new System.Windows.Forms.Timer();
            _debounceTimer.Interval = 250;
            _debounceTimer.Tick += DebounceTimer_Tick;
        }

        internal void Initialize()
        {
            try
            {
                // Stamps every inventory item with the current time, so mana estimates after
                // start-up count from initialization rather than from an unknown past moment.
                foreach (WorldObject wo in CoreManager.Current.WorldFilter.GetInventory())
                    RememberManaSnapshotTime(wo);

                RequestRefresh();
            }
            catch (Exception ex)
            {
                _logger?.Log("[EquipCantrip] Initialize error: " + ex.Message);
            }
        }

        internal void Cleanup()
        {
            _debounceTimer.Stop();
            _lastManaUpdateByItemId.Clear();
        }

        internal void OnCreateObject(object sender, CreateObjectEventArgs e)
        {
            try
            {
                // Objects that are neither equipped by the character nor already tracked are
                // ignored, so the snapshot is not rebuilt for every creature or ground item.
                if (!IsPotentiallyRelevant(e.New))
                    return;

                RememberManaSnapshotTime(e.New);
                RequestRefresh();
            }
            catch (Exception ex)
            {
                _logger?.Log("[EquipCantrip] Create error: " + ex.Message);
            }
        }

        internal void OnReleaseObject(object sender, ReleaseObjectEventArgs e)
        {
            try
            {
                // The Remove runs first and drops the released item's timestamp. Because of the
                // short-circuit, the relevance check runs only for items that were not tracked.
                bool changed = _lastManaUpdateByItemId.Remove(e.Released.Id) || IsPotentiallyRelevant(e.Released);
                if (changed)
                    RequestRefresh();
            }
            catch (Exception ex)
            {
                _logger?.Log("[EquipCantrip] Release error: " + ex.Message);
            }
        }

        internal void OnChangeObject(object sender, ChangeObjectEventArgs e)
        {
            try
            {
                // Only these change types carry a fresh CurrentMana from the server, so only they
                // reset the baseline for the burn estimate.
                if (e.Change == WorldChangeType.IdentReceived || e.Change == WorldChangeType.ManaChange)
                    RememberManaSnapshotTime(e.Changed);

                if (IsPotentiallyRelevant(e.Changed) || _lastManaUpdateByItemId.ContainsKey(e.Changed.Id))
                    RequestRefresh();
            }
            catch (Exception ex)
            {
                _logger?.Log("[EquipCantrip] Change error: " + ex.Message);
            }
        }

        /// <summary>
        /// Any enchantment change can switch an item's cantrips between matched and unmatched, so
        /// every one triggers a refresh.
        /// </summary>
        internal void OnChangeEnchantments(object sender, ChangeEnchantmentsEventArgs e)
        {
            RequestRefresh();
        }

        private void DebounceTimer_Tick(object sender, EventArgs e)
        {
            _debounceTimer.Stop();
            SendSnapshot();
        }

        private void RequestRefresh()
        {
            // Stopping before starting restarts the full interval. Events arriving 100 ms apart
            // therefore produce a single snapshot 250 ms after the last one.
            _debounceTimer.Stop();
            _debounceTimer.Start();
        }

        private void SendSnapshot()
        {
            try
            {
                if (!PluginCore.WebSocketEnabled)
                    return;

                var items = BuildSnapshotItems();
                // The send is not awaited. A failure inside the returned task does not reach the
                // catch below.
                WebSocket.SendEquipmentCantripStateAsync(items.ToArray());
            }
            catch (Exception ex)
            {
                _logger?.Log("[EquipCantrip] Send error: " + ex.Message);
            }
        }

        private List<object> BuildSnapshotItems()
        {
            var items = new List<object>();

            try
            {
                var fileService = CoreManager.Current.Filter<Decal.Filters.FileService>();
                // Without the spell table no state can be worked out, so an empty list is sent.
                if (fileService?.SpellTable == null)
                    return items;

                // Character enchantments are read once per snapshot and shared by every item's
                // RecalculateState call.
                var activeCharacterSpells = GetActiveCharacterItemSpellData(fileService);

                foreach (WorldObject wo in CoreManager.Current.WorldFilter.GetInventory())
                {
                    if (!ShouldDisplayInManaPanel(wo))
                        continue;

                    object item = BuildItemSnapshot(wo, fileService, activeCharacterSpells);
                    if (item != null)
                        items.Add(item);
                }
            }
            catch (Exception ex)
            {
                _logger?.Log("[EquipCantrip] Snapshot build error: " + ex.Message);
            }

            return items;
        }

        private List<Decal.Filters.Spell> GetActiveCharacterItemSpellData(Decal.Filters.FileService fileService)
        {
            var results = new List<Decal.Filters.Spell>();

            try
            {
                var stats = CoreManager.Current.CharacterFilter.Underlying;
                int enchantmentCount = stats.EnchantmentCount;

                for (int i = 0; i < enchantmentCount; i++)
                {
                    Decal.Interop.Filters.Enchantment enchantment = null;
                    try
                    {
                        enchantment = stats.get_Enchantment(i);
                        // Only enchantments whose TimeRemaining is zero or less are kept; timed
                        // enchantments are skipped. The finally block still releases the COM
                        // object when the loop continues.
                        if (enchantment == null || enchantment.TimeRemaining > 0)
                            continue;

                        var spell = fileService.SpellTable.GetById(enchantment.SpellID);
                        if (spell != null)
                            results.Add(spell);
                    }
                    finally
                    {
                        if (enchantment != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(enchantment);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.Log("[EquipCantrip] Active enchantment read error: " + ex.Message);
            }

            return results;
        }

        private object BuildItemSnapshot(WorldObject wo, Decal.Filters.FileService fileService, List<Decal.Filters.Spell> activeCharacterSpells)
        {
            EquipmentCantripItemState itemState = RecalculateState(wo, fileService, activeCharacterSpells);
            if (itemState == EquipmentCantripItemState.NotActivatable)
                return null;

            // Current mana is computed only for known states. Unknown items send null for both
            // mana fields, and the remaining time is filled in only for Active items.
            int maxMana = wo.Values(LongValueKey.MaximumMana, 0);
            int currentMana = itemState == EquipmentCantripItemState.Unknown
                ? 0
                : CalculateCurrentMana(wo, itemState);
            double? manaTimeRemainingSeconds = null;

            if (itemState == EquipmentCantripItemState.Active)
            {
                var manaTimeRemaining = CalculateManaTimeRemaining(wo, currentMana);
                manaTimeRemainingSeconds = manaTimeRemaining.TotalSeconds;
            }

            return new
            {
                item_id = wo.Id,
                state = ToWireState(itemState),
                current_mana = itemState == EquipmentCantripItemState.Unknown ? (int?)null : currentMana,
                max_mana = itemState == EquipmentCantripItemState.Unknown ? (int?)null : maxMana,
                mana_time_remaining_seconds = manaTimeRemainingSeconds
            };
        }

        private EquipmentCantripItemState RecalculateState(WorldObject wo, Decal.Filters.FileService fileService, List<Decal.Filters.Spell> activeCharacterSpells)
        {
            // The checks run in order and the first one that applies decides the state: missing ID
            // data, then no spells or no max mana, then an empty mana pool.
            if (wo == null || !wo.HasIdData)
                return EquipmentCantripItemState.Unknown;

            if (wo.SpellCount == 0 || wo.Values(LongValueKey.MaximumMana, 0) == 0)
                return EquipmentCantripItemState.NotActivatable;

            if (wo.Values(LongValueKey.CurrentMana, 0) == 0)
                return EquipmentCantripItemState.NotActive;

            for (int i = 0; i < wo.SpellCount; i++)
            {
                int spellId = wo.Spell(i);
                // A spell equal to the value stored under this key is skipped and not required to
                // be active.
                if (wo.Exists((LongValueKey)218103816) && wo.Values((LongValueKey)218103816) == spellId)
                    continue;

                var itemSpell = fileService.SpellTable.GetById(spellId);
                // Unknown, debuff and offensive spells are not required. An item whose spells are
                // all skipped is reported Active.
                if (itemSpell == null || itemSpell.IsDebuff || itemSpell.IsOffensive)
                    continue;

                bool found = false;
                for (int j = 0; j < wo.ActiveSpellCount; j++)
                {
                    if (SpellMatchesOrSurpasses(fileService.SpellTable.GetById(wo.ActiveSpell(j)), itemSpell))
                    {
                        found = true;
                        break;
                    }
                }

                // A spell counts as running if it appears among the item's own active spells or
                // among the character's enchantments. A single unmatched spell makes the whole
                // item NotActive.
                if (!found)
                {
                    foreach (var activeCharacterSpell in activeCharacterSpells)
                    {
                        if (SpellMatchesOrSurpasses(activeCharacterSpell, itemSpell))
                        {
                            found = true;
                            break;
                        }
                    }
                }

                if (!found)
                    return EquipmentCantripItemState.NotActive;
            }

            return EquipmentCantripItemState.Active;
        }

        private static bool SpellMatchesOrSurpasses(Decal.Filters.Spell activeSpell, Decal.Filters.Spell requiredSpell)
        {
            if (activeSpell == null || requiredSpell == null)
                return false;

            // A spell counts as a match when it is in the same family at equal or higher
            // difficulty. For example, a difficulty 250 spell satisfies a required difficulty 200
            // spell of the same family, but not the reverse.
            return activeSpell.Family == requiredSpell.Family && activeSpell.Difficulty >= requiredSpell.Difficulty;
        }

        private int CalculateCurrentMana(WorldObject wo, EquipmentCantripItemState itemState)
        {
            if (wo == null)
                return 0;

            if (itemState == EquipmentCantripItemState.Unknown || itemState == EquipmentCantripItemState.NotActivatable)
                return 0;

            if (itemState == EquipmentCantripItemState.NotActive)
                return wo.Values(LongValueKey.CurrentMana, 0);

            // For an Active item the value is an estimate. For example, with 100 mana at the last
            // refresh, 20 seconds per burn and 65 seconds elapsed, 3 mana is consumed and 97 is
            // returned.
            double secondsPerBurn = GetSecondsPerBurn(wo);
            if (secondsPerBurn <= 0)
                return wo.Values(LongValueKey.CurrentMana, 0);

            // An item with no recorded time gets stamped now, so its estimate starts at the stored
            // value and burns from this snapshot on.
            if (!_lastManaUpdateByItemId.TryGetValue(wo.Id, out DateTime lastUpdated))
            {
                lastUpdated = DateTime.UtcNow;
                _lastManaUpdateByItemId[wo.Id] = lastUpdated;
            }

            TimeSpan elapsed = DateTime.UtcNow - lastUpdated;
            int consumed = (int)(elapsed.TotalSeconds / secondsPerBurn);
            int lastSnapshotMana = wo.Values(LongValueKey.CurrentMana, 0);

            // Consumption is capped at the stored mana. After 3000 seconds at 20 seconds per burn,
            // 150 is capped to 100, giving 0.
            if (consumed > lastSnapshotMana)
                consumed = lastSnapshotMana;

            return Math.Max(lastSnapshotMana - consumed, 0);
        }

        private TimeSpan CalculateManaTimeRemaining(WorldObject wo, int calculatedCurrentMana)
        {
            double secondsPerBurn = GetSecondsPerBurn(wo);
            // When there is no usable burn rate, a fixed span is returned instead of a computed
            // one.
            if (secondsPerBurn <= 0)
                return new TimeSpan(99, 99, 0);

            return TimeSpan.FromSeconds(calculatedCurrentMana * secondsPerBurn);
        }

        private double GetSecondsPerBurn(WorldObject wo)
        {
            if (wo == null || !wo.HasIdData)
                return 0;

            double manaRate = wo.Values(DoubleValueKey.ManaRateOfChange, 0);
            if (manaRate == 0)
                return 0;

            // The value is a negative per-second rate turned into whole 5-second steps. For a rate
            // of -0.05: -0.2 / -0.05 = 4, ceiling 4, times 5 = 20 seconds per point. For a rate of
            // -0.03: 6.67 rounds up to 7, giving 35. A positive rate gives a negative result,
            // which callers treat as no burn.
            return (int)Math.Ceiling(-0.2 / manaRate) * 5;
        }

        private void RememberManaSnapshotTime(WorldObject wo)
        {
            if (wo == null)
                return;

            _lastManaUpdateByItemId[wo.Id] = DateTime.UtcNow;
        }

        private bool IsPotentiallyRelevant(WorldObject wo)
        {
            // The null check must come first, because ItemIsEquippedByMe reads values from wo
            // without checking it.
            return wo != null && (ItemIsEquippedByMe(wo) || _lastManaUpdateByItemId.ContainsKey(wo.Id));
        }

        private bool ShouldDisplayInManaPanel(WorldObject wo)
        {
            if (wo == null || !ItemIsEquippedByMe(wo))
                return false;

            // Items are excluded by name and by specific property values. Whatever is filtered out
            // here never appears in the snapshot, even if it has cantrips.
            if (!string.IsNullOrEmpty(wo.Name) && wo.Name.IndexOf("Aetheria", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            if (wo.Values((LongValueKey)218103822, 0) == 134217728)
                return false;

            if (wo.Values(LongValueKey.EquippedSlots, 0) == 8388608)
                return false;

            return true;
        }

        private bool ItemIsEquippedByMe(WorldObject wo)
        {
            if (wo.Values(LongValueKey.EquippedSlots, 0) <= 0)
                return false;

            // An item with equipped slots counts as the character's if the value under this key is
            // set, or if the character is its container.
            return wo.Values((LongValueKey)231735296, -1) != -1 || wo.Container == CoreManager.Current.CharacterFilter.Id;
        }

        /// <summary>
        /// These strings are the state values sent to the WebSocket.
        /// </summary>
        private static string ToWireState(EquipmentCantripItemState itemState)
        {
            switch (itemState)
            {
                case EquipmentCantripItemState.Active:
                    return "active";
                case EquipmentCantripItemState.NotActive:
                    return "not_active";
                case EquipmentCantripItemState.NotActivatable:
                    return "not_activatable";
                default:
                    return "unknown";
            }
        }

        public void Dispose()
        {
            Cleanup();
            // Cleanup stops the timer first, so no Tick can arrive while the handler is being
            // detached and the timer disposed.
            _debounceTimer.Tick -= DebounceTimer_Tick;
            _debounceTimer.Dispose();
        }
    }
}
