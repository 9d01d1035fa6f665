/*
 * Reads dungeon layout data from Decal's cell file service and builds a "dungeon_map" payload for
 * one landblock: the cells' environment ids and positions, grouped into Z levels. IsDungeon
 * decides from a flag in the landcell's file whether the landblock counts as a dungeon.
 * ReadDungeonMap calls it first, then reads a master file giving the cell count and parses each
 * cell file. Both methods cache per landblock, and ReadDungeonMap's cache also records failures.
 * As a result, each landblock produces at most one payload for the life of an instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Decal.Adapter;
using Decal.Filters;
using Newtonsoft.Json;

namespace MosswartMassacre
{
    /// <summary>
    /// Reads dungeon cell layout from Decal Filters FileService (cell.dat).
    /// </summary>
    public class DungeonMapReader
    {
        /// <summary>
        /// May be null, since every log call uses ?.
        /// </summary>
        private readonly IPluginLogger _logger;
        /// <summary>
        /// Fetched on first use rather than in the constructor. After that, the same filter
        /// instance is reused.
        /// </summary>
        private FileService _fileService;
        /// <summary>
        /// Keyed by landblock, the landcell with its low 16 bits cleared, so every cell in one
        /// landblock shares one answer.
        /// </summary>
        private readonly Dictionary<uint, bool> _isDungeonCache = new Dictionary<uint, bool>();
        /// <summary>
        /// Any entry means the landblock has been handled. A plain object marks a failure or a
        /// landblock with no cells, and any other value is the payload that was built.
        /// </summary>
        private readonly Dictionary<uint, object> _mapCache = new Dictionary<uint, object>();

        public DungeonMapReader(IPluginLogger logger)
        {
            _logger = logger;
        }

        private FileService GetFileService()
        {
            if (_fileService == null)
                _fileService = Decal.Adapter.CoreManager.Current.Filter<FileService>();
            return _fileService;
        }

        /// <summary>
        /// Check if the landblock containing the given landcell is a dungeon.
        /// </summary>
        public bool IsDungeon(uint landcell)
        {
            // Cell numbers below 0x0100 in the low 16 bits return false at once. This happens
            // before the cache and file lookup, and nothing is cached for them.
            if ((landcell & 0xFFFF) < 0x0100) return false;

            uint landblock = landcell & 0xFFFF0000;
            if (_isDungeonCache.TryGetValue(landblock, out bool cached))
                return cached;

            try
            {
                byte[] data = GetFileService().GetCellFile((int)landcell);
                // A missing or short file counts as a dungeon, and so does a clear low bit in byte
                // 4. Only a file of at least 5 bytes with that bit set returns false.
                bool result = (data == null || data.Length < 5) || (data[4] & 0x01) == 0;
                _isDungeonCache[landblock] = result;
                return result;
            }
            catch (Exception ex)
            {
                _logger?.Log($"[DungeonMap] IsDungeon check failed: {ex.Message}");
                // A failed read is cached as false, so this landblock is not checked again by this
                // instance.
                _isDungeonCache[landblock] = false;
                return false;
            }
        }

        /// <summary>
        /// Read all dungeon cells for a landblock. Returns null if not a dungeon or on failure.
        /// </summary>
        public object ReadDungeonMap(uint landcell, string characterName)
        {
            uint landblock = landcell & 0xFFFF0000;
            // Returns null on every call after the first for a landblock, whether or not a payload
            // was built, so the caller gets a map only once.
            if (_mapCache.ContainsKey(landblock)) return null; // Already reported

            if (!IsDungeon(landcell)) return null;

            try
            {
                var fs = GetFileService();

                // Read "num_cells" master file: landblock + 0xFFFE
                byte[] master = fs.GetCellFile(0xFFFE + (int)landblock);
                // The cell count is read as 4 bytes at offset 4, so at least 8 bytes are needed. A
                // short or missing file is marked in the cache so it is not tried again.
                if (master == null || master.Length < 8)
                {
                    _logger?.Log($"[DungeonMap] No master file for landblock 0x{landblock:X8}");
                    _mapCache[landblock] = new object(); // Mark so we don't retry
                    return null;
                }

                int numCells = BitConverter.ToInt32(master, 4);
                _logger?.Log($"[DungeonMap] Reading {numCells} cells for landblock 0x{landblock:X8}");

                var cells = new List<CellData>();
                int minX = int.MaxValue, maxX = int.MinValue;
                int minY = int.MaxValue, maxY = int.MinValue;

                for (int i = 0; i < numCells; i++)
                {
                    try
                    {
                        // Cell ids run upward from landblock + 0x100, one for each counted cell.
                        // Example: landblock 0x12340000 with 3 cells reads 0x12340100, 0x12340101
                        // and 0x12340102.
                        int cellId = (int)(i + landblock + 0x100L);
                        byte[] data = fs.GetCellFile(cellId);
                        if (data == null || data.Length < 20) continue;

                        // The byte at +12 holds a count of 2-byte entries that sit before the
                        // environment data. Example: a count of 3 gives offset 0x10 + 6 = 22, and
                        // reading through rotation then needs 42 bytes.
                        int offset = 0x10 + data[12] * 2; // num_surfaces at +12
                        if (offset + 20 > data.Length) continue;

                        ushort envId = BitConverter.ToUInt16(data, offset);
                        int x = (int)Math.Round(BitConverter.ToSingle(data, offset + 4));
                        int y = (int)Math.Round(BitConverter.ToSingle(data, offset + 8));
                        int z = (int)Math.Round(BitConverter.ToSingle(data, offset + 12));
                        float rotation = BitConverter.ToSingle(data, offset + 16);

                        // Cells whose rounded X is not a multiple of 10 are dropped. They are left
                        // out of the bounds too.
                        if (x % 10 != 0) continue;

                        cells.Add(new CellData
                        {
                            env_id = envId, x = x, y = y, z = z, rotation = rotation
                        });

                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                    catch { /* skip individual cell errors */ }
                }

                if (cells.Count == 0)
                {
                    _mapCache[landblock] = new object();
                    return null;
                }

                // Rounds each Z to the nearest multiple of 6, with halves going up. Example: z=2
                // gives floor(5/6)*6 = 0, z=3 gives 6, and z=-4 gives floor(-1/6)*6 = -6.
                var byZ = cells.GroupBy(c => (int)(Math.Floor((c.z + 3.0) / 6.0) * 6.0))
                    .Select(g => new { z = g.Key, cells = g.ToList() })
                    .OrderBy(g => g.z).ToList();

                var payload = new
                {
                    type = "dungeon_map",
                    character_name = characterName,
                    landblock = $"0x{landblock:X8}",
                    bounds = new { minX, maxX, minY, maxY },
                    z_levels = byZ
                };

                // The full payload is kept in the cache, but later calls for this landblock still
                // return null because of the ContainsKey check at the top.
                _mapCache[landblock] = payload;
                _logger?.Log($"[DungeonMap] Read {cells.Count} cells, {byZ.Count} Z-levels for 0x{landblock:X8}");
                return payload;
            }
            catch (Exception ex)
            {
                _logger?.Log($"[DungeonMap] ReadDungeonMap failed: {ex.Message}");
                _mapCache[landblock] = new object();
                return null;
            }
        }

        /// <summary>Cell data parsed from cell.dat for JSON serialization.</summary>
        private class CellData
        {
            /// <summary>
            /// The lowercase field names become the JSON keys when the payload is serialized.
            /// </summary>
            public ushort env_id;
            public int x;
            public int y;
            public int z;
            public float rotation;
        }
    }
}
