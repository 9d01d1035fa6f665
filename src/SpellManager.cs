/*
 * Loads a spell table from a CSV, either an embedded resource or a file next to the assembly, into
 * a static dictionary of Mag-tools Spell objects keyed by id. The static constructor runs the load
 * once, before any member is first used. After that, GetSpell looks spells up by id or by name.
 * DetectCantrip turns a spell with a cantrip level into a CantripInfo that holds a level name, a
 * display colour and a short skill or ward name taken from the spell name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Mag.Shared.Spells;
using Decal.Interop.Filters;
using Decal.Interop.Core;

namespace MosswartMassacre
{
    /// <summary>
    /// Static manager for spell data and database lookups using Mag-tools.
    /// </summary>
    public static class SpellManager
    {
        /// <summary>
        /// Cantrip information derived from a spell
        /// </summary>
        public class CantripInfo
        {
            /// <summary>
            /// Populated only by DetectCantrip, which sets all five properties.
            /// </summary>
            public int SpellId { get; set; }
            public string Name { get; set; }
            public string SkillName { get; set; }
            public string Level { get; set; }
            public System.Drawing.Color Color { get; set; }
        }

        // Static spell database loaded once
        private static readonly Dictionary<int, Spell> SpellsById = new Dictionary<int, Spell>();
        /// <summary>
        /// Keeps every row with at least six fields as its raw tokens, including rows whose id
        /// failed to parse and so never reached SpellsById.
        /// </summary>
        private static readonly List<string[]> SpellData = new List<string[]>();
        /// <summary>
        /// Becomes true after a load that threw no exception, even if no resource or file was found
        /// and both collections are empty.
        /// </summary>
        private static bool isInitialized = false;

        // Static constructor to load spell data once for all instances
        static SpellManager()
        {
            // The static constructor runs once per AppDomain, before the first access to any
            // member, so the data is loaded before any lookup.
            Initialize();
        }

        private static void Initialize()
        {
            if (isInitialized) return;

            try
            {
                // Load from embedded resource
                Assembly assembly = Assembly.GetExecutingAssembly();
                // Takes the first manifest resource whose name contains "Spells.csv", so any
                // namespace prefix on the name is accepted.
                string resourceName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(r => r.Contains("Spells.csv"));

                if (string.IsNullOrEmpty(resourceName))
                {
                    // Try to load from file system as fallback
                    string dataPath = Path.Combine(Path.GetDirectoryName(assembly.Location), "..", "Shared", "Spells", "Spells.csv");
                    if (File.Exists(dataPath))
                    {
                        LoadFromFile(dataPath);
                        isInitialized = true;
                        return;
                    }
                }
                else
                {
                    using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        // A null stream loads nothing, and the manager is still marked
                        // initialized.
                        if (stream != null)
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                LoadFromReader(reader);
                            }
                        }
                    }
                }

                isInitialized = true;
            }
            catch (Exception ex)
            {
                // Errors are reported to game chat, not to a logger, and isInitialized stays
                // false.
                PluginCore.WriteToChat($"SpellManager initialization error: {ex.Message}");
            }
        }

        private static void LoadFromFile(string path)
        {
            using (StreamReader reader = new StreamReader(path))
            {
                LoadFromReader(reader);
            }
        }

        /// <summary>
        /// Expects a header line first, then rows of the form id, name, a field that is skipped,
        /// family, cantrip level, school mask.
        /// </summary>
        private static void LoadFromReader(StreamReader reader)
        {
            // Skip header
            reader.ReadLine();

            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine();
                if (!string.IsNullOrWhiteSpace(line))
                {
                    // Splits on every comma with no quote handling, so a field that contains a
                    // comma shifts the columns after it.
                    string[] tokens = line.Split(',');
                    if (tokens.Length >= 6)
                    {
                        SpellData.Add(tokens);

                        // Parse and store spell by ID
                        if (int.TryParse(tokens[0], out int id))
                        {
                            string name = tokens[1];
                            // A value that does not parse is left as 0, so the spell is still
                            // built, with 0 in that field.
                            int.TryParse(tokens[3], out int family);
                            int.TryParse(tokens[4], out int cantripLevel);
                            int.TryParse(tokens[5], out int schoolMask);

                            Spell spell = new Spell(id, name, family, cantripLevel, schoolMask);

                            // A repeated id replaces the earlier spell.
                            SpellsById[id] = spell;
                        }
                    }
                }
            }
        }

        public static Spell GetSpell(int id)
        {
            // Returns null for an unknown id rather than throwing.
            return SpellsById.TryGetValue(id, out Spell spell) ? spell : null;
        }

        public static Spell GetSpell(string name)
        {
            // Checks every spell in turn, ignoring case, and returns the first match in dictionary
            // order. If no spell matches, it returns null.
            return SpellsById.Values.FirstOrDefault(s =>
                string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static int GetSpellCount()
        {
            return SpellsById.Count;
        }

        /// <summary>
        /// Detect cantrip information from a Mag-tools Spell object
        /// </summary>
        /// <param name="spell">Mag-tools Spell object</param>
        /// <returns>CantripInfo if cantrip detected, null otherwise</returns>
        public static CantripInfo DetectCantrip(Spell spell)
        {
            // Spells without a cantrip level give null, so every CantripInfo that is returned has
            // one of the named levels or "N/A".
            if (spell == null || spell.CantripLevel == Spell.CantripLevels.None)
                return null;

            CantripInfo info = new CantripInfo
            {
                SpellId = spell.Id,
                Name = spell.Name,
                Level = GetCantripLevelName(spell.CantripLevel),
                Color = GetCantripColor(spell.CantripLevel)
            };

            // Extract skill name from spell name (e.g., "Minor Piercing Ward" -> "Piercing Ward")
            info.SkillName = ExtractSkillFromSpellName(spell.Name, info.Level);

            return info;
        }

        private static string GetCantripLevelName(Spell.CantripLevels level)
        {
            switch (level)
            {
                case Spell.CantripLevels.Minor: return "Minor";
                case Spell.CantripLevels.Moderate: return "Moderate";
                case Spell.CantripLevels.Major: return "Major";
                case Spell.CantripLevels.Epic: return "Epic";
                case Spell.CantripLevels.Legendary: return "Legendary";
                // Levels outside the five named ones map to "N/A". That string never matches a
                // spell-name prefix, so the name passes through whole.
                default: return "N/A";
            }
        }

        private static System.Drawing.Color GetCantripColor(Spell.CantripLevels level)
        {
            switch (level)
            {
                case Spell.CantripLevels.Minor: return System.Drawing.Color.White;
                case Spell.CantripLevels.Moderate: return System.Drawing.Color.Green;
                case Spell.CantripLevels.Major: return System.Drawing.Color.Blue;
                case Spell.CantripLevels.Epic: return System.Drawing.Color.Purple;
                case Spell.CantripLevels.Legendary: return System.Drawing.Color.Orange;
                // An unnamed level gets the same white as Minor.
                default: return System.Drawing.Color.White;
            }
        }

        private static string ExtractSkillFromSpellName(string spellName, string level)
        {
            // Remove the level prefix to get the skill name
            string skillName = spellName;
            // The prefix check is case-sensitive and needs the level word plus one space. Example:
            // "Minor Piercing Ward" with "Minor" becomes "Piercing Ward".
            if (!string.IsNullOrEmpty(level) && skillName.StartsWith(level + " "))
            {
                // Removes the level word and the space after it, which is level.Length + 1
                // characters.
                skillName = skillName.Substring(level.Length + 1);
            }

            // Map common spell names to their skill names
            // Stat buffs
            if (skillName.Contains("Strength")) return "Strength";
            if (skillName.Contains("Endurance")) return "Endurance";
            if (skillName.Contains("Coordination")) return "Coordination";
            if (skillName.Contains("Quickness")) return "Quickness";
            if (skillName.Contains("Focus")) return "Focus";
            // Checks run in order and the first match wins. A name that contains both "Self" and
            // "Armor" therefore gives "Willpower", and any stat word comes before the ward checks.
            if (skillName.Contains("Self") || skillName.Contains("Willpower")) return "Willpower";

            // Armor
            if (skillName.Contains("Armor")) return "Armor";

            // Individual Wards - keep the full ward name
            if (skillName.Contains("Bludgeoning")) return "Bludgeoning Ward";
            if (skillName.Contains("Piercing")) return "Piercing Ward";
            if (skillName.Contains("Slashing")) return "Slashing Ward";
            if (skillName.Contains("Flame") || skillName.Contains("Fire")) return "Flame Ward";
            if (skillName.Contains("Frost") || skillName.Contains("Cold")) return "Frost Ward";
            if (skillName.Contains("Acid")) return "Acid Ward";
            // A name with "Lightning" or "Electric" maps to "Storm Ward", not a name built from
            // the spell text.
            if (skillName.Contains("Lightning") || skillName.Contains("Electric")) return "Storm Ward";

            // Return the processed skill name
            return skillName;
        }
    }
}
