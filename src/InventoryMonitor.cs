using System;
using System.Collections.Generic;
using Decal.Adapter;
using Decal.Adapter.Wrappers;

namespace MosswartMassacre
{
    /// <summary>
    /// Keeps a running count of Prismatic Tapers in the player's pack and side packs, adjusted by
    /// the size of each event.
    /// </summary>
    internal class InventoryMonitor
    {
        internal int CachedPrismaticCount { get; private set; }
        internal int LastPrismaticCount { get; private set; }
        private readonly IPluginLogger _logger;
        /// <summary>
        /// Stores item id and last known container, so removals can be counted even after the item
        /// is gone.
        /// </summary>
        private readonly Dictionary<int, int> _trackedTaperContainers = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _lastKnownStackSizes = new Dictionary<int, int>();

        internal InventoryMonitor(IPluginLogger logger)
        {
            _logger = logger;
        }

        /// <summary>Initializes the taper inventory cache from the player's current inventory.</summary>
        internal void Initialize()
        {
            try
            {
                // The previous count is saved before each change so callers can see the delta.
                LastPrismaticCount = CachedPrismaticCount;
                // The full recount is the base total; the scan that follows only fills in tracking
                // data.
                CachedPrismaticCount = Utils.GetItemStackSize("Prismatic Taper");
                
                // Initialize tracking dictionaries
                _trackedTaperContainers.Clear();
                _lastKnownStackSizes.Clear();
                
                // Scan player's inventory for existing Prismatic Tapers
                foreach (var item in CoreManager.Current.WorldFilter.GetInventory())
                {
                    if (item.Name.Equals("Prismatic Taper", StringComparison.OrdinalIgnoreCase) && 
                        IsPlayerOwnedContainer(item.Container))
                    {
                        // A missing stack count is read as 1.
                        int stackSize = item.Values(LongValueKey.StackCount, 1);
                        _trackedTaperContainers[item.Id] = item.Container;
                        _lastKnownStackSizes[item.Id] = stackSize;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.Log("[TAPER] Error initializing count: " + ex.Message);
                // On failure the count and tracking are cleared to zero, not left half filled.
                CachedPrismaticCount = 0;
                LastPrismaticCount = 0;
                _trackedTaperContainers.Clear();
                _lastKnownStackSizes.Clear();
            }
        }

        /// <summary>Handles new item creation in inventory, updating taper count if applicable.</summary>
        internal void OnInventoryCreate(object sender, CreateObjectEventArgs e)
        {
            try
            {
                // Creation adds the whole stack; an item created again under an id already tracked
                // would be counted twice.
                var item = e.New;

                // Check if this is a prismatic taper being added to player's inventory
                if (IsPlayerOwnedContainer(item.Container) && 
                    item.Name.Equals("Prismatic Taper", StringComparison.OrdinalIgnoreCase))
                {
                    LastPrismaticCount = CachedPrismaticCount;
                    int stackSize = item.Values(LongValueKey.StackCount, 1);
                    CachedPrismaticCount += stackSize;
                    
                    // Track this taper
                    _trackedTaperContainers[item.Id] = item.Container;
                    _lastKnownStackSizes[item.Id] = stackSize;
                }
            }
            catch (Exception ex)
            {
                _logger?.Log("[TAPER] Error in OnInventoryCreate: " + ex.Message);
            }
        }

        /// <summary>Handles item removal from inventory, updating taper count if applicable.</summary>
        internal void OnInventoryRelease(object sender, ReleaseObjectEventArgs e)
        {
            try
            {
                var item = e.Released;

                // Check if this was a prismatic taper being removed
                if (item.Name.Equals("Prismatic Taper", StringComparison.OrdinalIgnoreCase))
                {
                    if (_trackedTaperContainers.TryGetValue(item.Id, out int originalContainer))
                    {
                        // This is a taper we were tracking
                        if (IsPlayerOwnedContainer(originalContainer))
                        {
                            LastPrismaticCount = CachedPrismaticCount;
                            int stackSize = item.Values(LongValueKey.StackCount, 1);
                            CachedPrismaticCount -= stackSize;
                        }
                        
                        // Remove from tracking
                        _trackedTaperContainers.Remove(item.Id);
                        _lastKnownStackSizes.Remove(item.Id);
                    }
                    else
                    {
                        // Fallback to old method if we weren't tracking this taper
                        LastPrismaticCount = CachedPrismaticCount;
                        // Without tracking data the total is recounted from inventory rather than
                        // guessed.
                        CachedPrismaticCount = Utils.GetItemStackSize("Prismatic Taper");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.Log("[TAPER] Error in OnInventoryRelease: " + ex.Message);
            }
        }

        /// <summary>Handles stack count changes on a taper item to keep the cached count accurate.</summary>
        internal void OnInventoryChange(object sender, ChangeObjectEventArgs e)
        {
            try
            {
                var item = e.Changed;
                
                // Track taper stack count changes
                if (item.Name.Equals("Prismatic Taper", StringComparison.OrdinalIgnoreCase) &&
                    IsPlayerOwnedContainer(item.Container))
                {
                    // A taper seen here for the first time, such as one moved in from outside,
                    // adds its whole stack.
                    bool wasTracked = _trackedTaperContainers.ContainsKey(item.Id);
                    _trackedTaperContainers[item.Id] = item.Container;
                    
                    int currentStackSize = item.Values(LongValueKey.StackCount, 1);
                    
                    // If we weren't tracking this taper before, it just entered our inventory
                    if (!wasTracked)
                    {
                        LastPrismaticCount = CachedPrismaticCount;
                        CachedPrismaticCount += currentStackSize;
                        _lastKnownStackSizes[item.Id] = currentStackSize;
                    }
                    else
                    {
                        // Check if stack size changed
                        if (_lastKnownStackSizes.TryGetValue(item.Id, out int lastKnownSize))
                        {
                            // Known tapers change the count by their stack difference: 10 going to
                            // 7 lowers it by 3.
                            int sizeDifference = currentStackSize - lastKnownSize;
                            if (sizeDifference != 0)
                            {
                                LastPrismaticCount = CachedPrismaticCount;
                                CachedPrismaticCount += sizeDifference;
                            }
                        }
                        _lastKnownStackSizes[item.Id] = currentStackSize;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.Log("[TAPER] Error in OnInventoryChange: " + ex.Message);
            }
        }
        
        /// <summary>Clears all tracked taper item containers and stack sizes.</summary>
        internal void Cleanup()
        {
            // The cached counts are kept; only tracking data is cleared.
            _trackedTaperContainers.Clear();
            _lastKnownStackSizes.Clear();
        }
        
        internal int TrackedTaperCount => _trackedTaperContainers.Count;
        internal int KnownStackSizesCount => _lastKnownStackSizes.Count;
        
        // Helper method for container validation
        private static bool IsPlayerOwnedContainer(int containerId)
        {
            // Counts the main pack and a container held directly by the character; deeper nesting
            // and lookup failures count as not owned.
            try
            {
                // First check if it's the player's main backpack
                if (containerId == CoreManager.Current.CharacterFilter.Id)
                    return true;
                
                // Check if it's a sidepack (bag)
                var container = CoreManager.Current.WorldFilter[containerId];
                if (container != null && 
                    container.ObjectClass == ObjectClass.Container && 
                    container.Container == CoreManager.Current.CharacterFilter.Id)
                    return true;
                
                return false;
            }
            catch
            {
                // If we can't determine, assume it's not player-owned (safer)
                return false;
            }
        }
    }
}
