using System;
using System.Linq;
using System.Numerics;
using Decal.Adapter;
using Decal.Adapter.Wrappers;

namespace MosswartMassacre
{
    /// <summary>
    /// Inventory look-ups by item name and the positions of the player and of world objects.
    /// </summary>
    internal static class Utils
    {
        /// <summary>The first carried item with this name, without regard to case; null if none.</summary>
        internal static WorldObject FindItemByName(string name)
        {
            return CoreManager.Current.WorldFilter.GetInventory()
                .FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The number carried: the sum of the stack sizes of every matching stack.</summary>
        internal static int GetItemStackSize(string name)
        {
            return CoreManager.Current.WorldFilter.GetInventory()
                .Where(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                .Sum(item => item.Values(LongValueKey.StackCount, 1));
        }

        internal static int GetItemIcon(string name) => FindItemByName(name)?.Icon ?? 0;

        /// <summary>The icon as the game's file id, which adds 0x6000000 to the item's icon.</summary>
        internal static int GetItemDisplayIcon(string name)
        {
            var item = FindItemByName(name);
            return item == null ? 0 : item.Icon + 0x6000000;
        }

        internal static uint GetPlayerLandcell() => unchecked((uint)CoreManager.Current.Actions.Landcell);

        /// <summary>The player's position inside its landblock, in metres.</summary>
        internal static Vector3 GetPlayerPosition()
        {
            var actions = CoreManager.Current.Actions;
            return new Vector3((float)actions.LocationX, (float)actions.LocationY, (float)actions.LocationZ);
        }

        /// <summary>An object's position inside its landblock; zero when it has none.</summary>
        internal static Vector3 GetWorldObjectPosition(int id)
        {
            var raw = CoreManager.Current.WorldFilter[id]?.RawCoordinates();
            return raw == null ? Vector3.Zero : new Vector3((float)raw.X, (float)raw.Y, (float)raw.Z);
        }

        /// <summary>An object's map coordinates with its Z; null when it has none.</summary>
        internal static Coordinates GetWorldObjectCoordinates(WorldObject wo)
        {
            var co = wo?.Coordinates();
            if (co == null) return null;
            return new Coordinates(co.EastWest, co.NorthSouth, wo.RawCoordinates()?.Z ?? 0);
        }
    }
}
