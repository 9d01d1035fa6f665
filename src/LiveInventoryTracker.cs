/*
 * Mirrors the set of item IDs in the player's main pack and side packs and reports changes over
 * the WebSocket as add, update and remove messages. Initialize seeds the set from the current
 * inventory without sending anything, so those items are first reported when they change. Create,
 * change and release events then keep the set and the messages in step. Gear-like items that
 * arrive without identification data get an ID request.
 */
using System;
using System.Collections.Generic;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Mag.Shared;

namespace MosswartMassacre
{
    internal class LiveInventoryTracker
    {
        private readonly IPluginLogger _logger;
        /// <summary>
        /// An ID enters this set when Initialize seeds it or when an add is sent. A remove is sent
        /// only for an ID found here and then drops it, so each add is matched by at most one
        /// remove.
        /// </summary>
        private readonly HashSet<int> _trackedItemIds = new HashSet<int>();

        internal LiveInventoryTracker(IPluginLogger logger)
        {
            _logger = logger;
        }

        internal void Initialize()
        {
            // The set is cleared first so a repeat call starts fresh. If enumeration fails
            // partway, the IDs added before the failure remain.
            _trackedItemIds.Clear();
            try
            {
                foreach (var item in CoreManager.Current.WorldFilter.GetInventory())
                {
                    _trackedItemIds.Add(item.Id);
                }
            }
            catch (Exception ex)
            {
                _logger?.Log("[LiveInv] Error initializing: " + ex.Message);
            }
        }

        internal void OnCreateObject(object sender, CreateObjectEventArgs e)
        {
            try
            {
                var item = e.New;

                if (!IsPlayerInventory(item)) return;
                // An ID already in the set is skipped, so repeated create events never send a
                // second add.
                if (_trackedItemIds.Contains(item.Id)) return;

                _trackedItemIds.Add(item.Id);

                var myItem = MyWorldObjectCreator.Create(item);
                WebSocket.SendInventoryDeltaAsync("add", myItem);

                // Only items still lacking identification data, in the classes that
                // ObjectClassNeedsIdent picks, get an ID request.
                if (!item.HasIdData && ObjectClassNeedsIdent(item.ObjectClass, item.Name))
                {
                    CoreManager.Current.Actions.RequestId(item.Id);
                }
            }
            catch (Exception ex)
            {
                _logger?.Log("[LiveInv] Error in OnCreate: " + ex.Message);
            }
        }

        internal void OnReleaseObject(object sender, ReleaseObjectEventArgs e)
        {
            try
            {
                var item = e.Released;

                // Released objects outside the set, including ones never in the player's packs,
                // send nothing.
                if (!_trackedItemIds.Contains(item.Id)) return;

                _trackedItemIds.Remove(item.Id);
                WebSocket.SendInventoryRemoveAsync(item.Id);
            }
            catch (Exception ex)
            {
                _logger?.Log("[LiveInv] Error in OnRelease: " + ex.Message);
            }
        }

        internal void OnChangeObject(object sender, ChangeObjectEventArgs e)
        {
            try
            {
                var item = e.Changed;

                // An item that has left the player's packs is dropped from the set and reported as
                // removed once.
                if (!IsPlayerInventory(item))
                {
                    if (_trackedItemIds.Contains(item.Id))
                    {
                        _trackedItemIds.Remove(item.Id);
                        WebSocket.SendInventoryRemoveAsync(item.Id);
                    }
                    return;
                }

                // A change that brings an untracked item into the packs is handled like a create.
                // Any other change to a tracked item sends a full update.
                if (!_trackedItemIds.Contains(item.Id))
                {
                    _trackedItemIds.Add(item.Id);
                    var myItem = MyWorldObjectCreator.Create(item);
                    WebSocket.SendInventoryDeltaAsync("add", myItem);

                    if (!item.HasIdData && ObjectClassNeedsIdent(item.ObjectClass, item.Name))
                    {
                        CoreManager.Current.Actions.RequestId(item.Id);
                    }
                }
                else
                {
                    var myItem = MyWorldObjectCreator.Create(item);
                    WebSocket.SendInventoryDeltaAsync("update", myItem);
                }
            }
            catch (Exception ex)
            {
                _logger?.Log("[LiveInv] Error in OnChange: " + ex.Message);
            }
        }

        internal void Cleanup()
        {
            _trackedItemIds.Clear();
        }

        private static bool ObjectClassNeedsIdent(ObjectClass oc, string name)
        {
            // Gems count only when their name contains "Aetheria", and misc items only when it
            // contains "Essence"; both checks are case-sensitive.
            return oc == ObjectClass.Armor || oc == ObjectClass.MeleeWeapon
                || oc == ObjectClass.Clothing || oc == ObjectClass.Jewelry
                || oc == ObjectClass.MissileWeapon || oc == ObjectClass.WandStaffOrb
                || (oc == ObjectClass.Gem && !string.IsNullOrEmpty(name) && name.Contains("Aetheria"))
                || (oc == ObjectClass.Misc && !string.IsNullOrEmpty(name) && name.Contains("Essence"));
        }

        /// <summary>
        /// An item counts as inventory when its container is the character itself, or a
        /// Container-class object held directly by the character. Items nested deeper, and any
        /// lookup that throws, count as outside.
        /// </summary>
        private static bool IsPlayerInventory(WorldObject item)
        {
            try
            {
                int containerId = item.Container;
                int charId = CoreManager.Current.CharacterFilter.Id;
                if (containerId == charId) return true;
                var container = CoreManager.Current.WorldFilter[containerId];
                if (container != null
                    && container.ObjectClass == ObjectClass.Container
                    && container.Container == charId)
                    return true;
                return false;
            }
            catch { return false; }
        }
    }
}
