/*
 * Keeps fixed catalogues of augmentations, luminance auras, recall spells, character flags,
 * cantrip slots and tracked weapons, and fills in their live values from Decal's character, world
 * and file-service filters. The constructor builds every catalogue without touching the game
 * client. The public Refresh methods then write CurrentValue, IsKnown, Value/Color or acquisition
 * status back into those same objects, so callers holding the public dictionaries see the new
 * values. RefreshAll runs the refreshes in a fixed order. Cantrip refresh rebuilds the skill slots
 * from the character's trained and specialized skills before it scans active enchantments, and
 * skill cantrips can only be matched against slots built this way. Icon lookups try reflection
 * over Decal data first and fall back to hardcoded tables, while failures are caught and turned
 * into chat messages, zeros or a default icon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Decal.Filters;
using VirindiViewService.Controls;

namespace MosswartMassacre
{
    /// <summary>
    /// Manages data loading and caching for FlagTracker
    /// </summary>
    public class FlagTrackerData : IDisposable
    {
        #region Data Structures

        /// <summary>
        /// One augmentation row. Trainer and Location are display text only; RefreshAugmentations
        /// reads IntId (or Name when IntId is null) and writes CurrentValue.
        /// </summary>
        public class AugmentationInfo
        {
            public string Name { get; set; }
            /// <summary>
            /// Character property id read through GetCharProperty; null means the count comes from
            /// somewhere else, which RefreshAugmentations handles by matching Name.
            /// </summary>
            public int? IntId { get; set; }
            /// <summary>
            /// Maximum number of times this augmentation can be taken, compared against
            /// CurrentValue by IsMaxed.
            /// </summary>
            public int Repeatable { get; set; }
            public string Trainer { get; set; }
            public string Location { get; set; }
            /// <summary>
            /// Stays 0 until RefreshAugmentations runs, and is reset to 0 whenever reading the
            /// value fails.
            /// </summary>
            public int CurrentValue { get; set; }
            /// <summary>
            /// Uses &gt;= rather than ==, so a value above the cap still counts as maxed; e.g.
            /// Repeatable 5 with CurrentValue 5 or 6 gives true, and 4 gives false.
            /// </summary>
            public bool IsMaxed => CurrentValue >= Repeatable;
        }

        /// <summary>
        /// One luminance aura row. Several rows share an IntId (333, 334 and 335 appear in both
        /// categories), so every row with the same id gets the same CurrentValue after a refresh.
        /// </summary>
        public class LuminanceAuraInfo
        {
            public string Name { get; set; }
            /// <summary>
            /// Character property id passed to GetCharProperty by RefreshLuminanceAuras.
            /// </summary>
            public int IntId { get; set; }
            /// <summary>
            /// Upper bound for the aura, kept alongside the value; the refresh code here reads only
            /// IntId and writes only CurrentValue.
            /// </summary>
            public int Cap { get; set; }
            public string QuestFlag { get; set; } // null = always available, "LoyalToKahiri" etc.
            public int CurrentValue { get; set; }
        }

        /// <summary>
        /// One recall spell row. IsKnown and IconId are filled by RefreshRecallSpells, and Category
        /// is a grouping label set in the catalogue.
        /// </summary>
        public class RecallSpellInfo
        {
            public string Name { get; set; }
            public int SpellId { get; set; }
            /// <summary>
            /// Result of CharacterFilter.IsSpellKnown for SpellId; set to false when that call
            /// throws.
            /// </summary>
            public bool IsKnown { get; set; }
            /// <summary>
            /// 0 means the icon has not been resolved yet; RefreshRecallSpells only looks it up
            /// while the value is 0, and GetSpellIcon does not return 0, so each icon is resolved
            /// at most once.
            /// </summary>
            public int IconId { get; set; }
            public string Category { get; set; }
        }

        /// <summary>
        /// Describes one society quest by the tags that mark its start and end plus a QuestType.
        /// ExtraData is untyped, so any reader must know the shape expected for each type.
        /// </summary>
        public class SocietyQuestInfo
        {
            public string Name { get; set; }
            public string StartTag { get; set; }
            public string EndTag { get; set; }
            /// <summary>
            /// Tells a reader how StartTag, EndTag and ExtraData are to be interpreted.
            /// </summary>
            public QuestType Type { get; set; }
            public object[] ExtraData { get; set; } // For kill quest targets, amounts, etc.
        }

        public enum QuestType
        {
            Other,
            KillTask,
            CollectItem,
            QuestTag,
            MultiQuestTag
        }

        /// <summary>
        /// One character-flag row: a display name, the quest flag key to look up, and how that
        /// flag's data should be read.
        /// </summary>
        public class CharacterFlagInfo
        {
            public string Name { get; set; }
            /// <summary>
            /// Quest flag key; the catalogue stores these in lowercase.
            /// </summary>
            public string QuestFlag { get; set; }
            /// <summary>
            /// Selects which reading of the quest applies: solve count, ready check or stamp check.
            /// </summary>
            public QuestInfoType InfoType { get; set; }
        }

        /// <summary>
        /// Numbered explicitly from 1, so the default value 0 is not a valid member.
        /// </summary>
        public enum QuestInfoType
        {
            SolveCount = 1,    // quest.Solves
            ReadyCheck = 2,    // quest.CheckReady
            StampCheck = 3     // quest.Stamped
        }

        /// <summary>
        /// One cantrip slot shown in the tracker. Value holds the best cantrip level found ("Minor"
        /// through "Legendary") or "N/A" when none is active, and Color follows the level.
        /// </summary>
        public class CantripInfo
        {
            public string Name { get; set; }
            /// <summary>
            /// Either "N/A" or a level name. IsHigherCantripLevel only ranks level names, which is
            /// why every caller tests for "N/A" separately.
            /// </summary>
            public string Value { get; set; }
            /// <summary>
            /// Set together with Value from the prefix table in DetectCantrip, and reset to White
            /// on each refresh.
            /// </summary>
            public Color Color { get; set; }
            /// <summary>
            /// Cleared to null by MatchSkill when a skill cantrip is recorded; nothing in this
            /// class sets it to a value.
            /// </summary>
            public int? IconId { get; set; }
            /// <summary>
            /// Icon of the spell that set Value, from GetRealSpellIcon or the default 0x06002D14.
            /// </summary>
            public int? SpellIconId { get; set; }
            public int? BackgroundIconId { get; set; }
            /// <summary>
            /// Written for every slot at the end of RefreshCantrips by ComputeCantripIcon, so it
            /// only reflects the latest refresh.
            /// </summary>
            public int ComputedIconId { get; set; }
        }

        // Simplified cantrip categories
        private readonly Dictionary<int, string> SkillCantripReplacements = new Dictionary<int, string>
        {
            { 15, "MagicResistance" },      // Magic Defense -> Magic Resistance
            { 6, "Invulnerability" },       // Melee Defense -> Invulnerability
            { 7, "Impgrenability" },        // Missile Defense -> Impgrenability
            { 47, "MissileWeapon" },        // Missile Weapons -> Missile Weapon Aptitude
            { 44, "HeavyWeapon" },          // Heavy Weapons -> Heavy Weapon Aptitude
            { 45, "LightWeapon" },          // Light Weapons -> Light Weapon Aptitude
            { 46, "FinesseWeapon" }         // Finesse Weapons -> Finesse Weapon Aptitude
        };
        #endregion

        #region Properties

        /// <summary>
        /// Keyed by category label. The lists are built once in the constructor and updated in
        /// place by RefreshAugmentations, so callers may hold on to them.
        /// </summary>
        public Dictionary<string, List<AugmentationInfo>> AugmentationCategories { get; private set; }
        /// <summary>
        /// Keyed by aura group. The entries are updated in place by RefreshLuminanceAuras.
        /// </summary>
        public Dictionary<string, List<LuminanceAuraInfo>> LuminanceAuraCategories { get; private set; }
        /// <summary>
        /// A flat list in display order; Category on each entry carries the grouping.
        /// </summary>
        public List<RecallSpellInfo> RecallSpells { get; private set; }
        public Dictionary<string, List<SocietyQuestInfo>> SocietyQuests { get; private set; }
        /// <summary>
        /// Keyed by category label. Entries are only created by InitializeCharacterFlagData.
        /// </summary>
        public Dictionary<string, List<CharacterFlagInfo>> CharacterFlags { get; private set; }
        /// <summary>
        /// The outer keys are exactly "Specialized Skills", "Trained Skills", "Attributes" and
        /// "Protection Auras". RefreshCantrips and the Match methods index these keys directly, and
        /// a missing key would throw KeyNotFoundException into their catch blocks.
        /// </summary>
        public Dictionary<string, Dictionary<string, CantripInfo>> Cantrips { get; private set; }

        #endregion

        #region Fields

        /// <summary>
        /// Stays DateTime.MinValue until RefreshCachedData first runs while a character name is
        /// available.
        /// </summary>
        private DateTime lastUpdateTime = DateTime.MinValue;
        private Dictionary<string, object> cachedValues = new Dictionary<string, object>();

        #endregion

        #region Initialization

        /// <summary>
        /// Only builds in-memory catalogues and makes no CoreManager calls, so the object can be
        /// created before a character is logged in.
        /// </summary>
        public FlagTrackerData()
        {
            InitializeDataStructures();
        }

        /// <summary>
        /// Each initializer assigns its own property, so the order does not matter. It also builds
        /// the weapon catalogue, so WeaponCategories is non-null even if RefreshWeapons is never
        /// called.
        /// </summary>
        private void InitializeDataStructures()
        {
            InitializeAugmentationData();
            InitializeLuminanceAuraData();
            InitializeRecallSpellData();
            InitializeSocietyQuestData();
            InitializeCharacterFlagData();
            InitializeCantripData();
            InitializeNewWeaponData();
        }

        /// <summary>
        /// Builds eight categories of augmentation rows. Every row except the health augmentation
        /// has an IntId. The "All Stats" and "All Resistances" rows have empty trainer and location
        /// text.
        /// </summary>
        private void InitializeAugmentationData()
        {
            AugmentationCategories = new Dictionary<string, List<AugmentationInfo>>
            {
                ["Death Augs"] = new List<AugmentationInfo>
                {
                    new AugmentationInfo { Name = "Keep Items", IntId = 231, Repeatable = 3, Trainer = "Rohula bint Ludun", Location = "Ayan Baqur" },
                    new AugmentationInfo { Name = "Keep Spells", IntId = 232, Repeatable = 1, Trainer = "Erik Festus", Location = "Ayan Baqur" }
                },
                ["Skill Augs"] = new List<AugmentationInfo>
                {
                    new AugmentationInfo { Name = "+5 All Skills", IntId = 326, Repeatable = 1, Trainer = "Arianna the Adept", Location = "Bandit Castle" },
                    new AugmentationInfo { Name = "+10 Melee Skills", IntId = 300, Repeatable = 1, Trainer = "Carlito Gallo", Location = "Silyun" },
                    new AugmentationInfo { Name = "+10 Magic Skills", IntId = 302, Repeatable = 1, Trainer = "Rahina bint Zalanis", Location = "Zaikhal" },
                    new AugmentationInfo { Name = "+10 Missile Skills", IntId = 301, Repeatable = 1, Trainer = "Kilaf", Location = "Zaikhal" }
                },
                ["Rating Augs"] = new List<AugmentationInfo>
                {
                    new AugmentationInfo { Name = "25% Crit Protection", IntId = 233, Repeatable = 1, Trainer = "Piersanti Linante", Location = "Sanamar" },
                    new AugmentationInfo { Name = "1% Critical Chance", IntId = 298, Repeatable = 1, Trainer = "Anfram Mellow", Location = "Ayan Baqur" },
                    new AugmentationInfo { Name = "3% Critical Damage", IntId = 299, Repeatable = 1, Trainer = "Alishia bint Aldan", Location = "Ayan Baqur" },
                    new AugmentationInfo { Name = "3% Damage Rating", IntId = 309, Repeatable = 1, Trainer = "Neela Nashua", Location = "Bandit Castle" },
                    new AugmentationInfo { Name = "3% Damage Reduction", IntId = 310, Repeatable = 1, Trainer = "Emily Yarow", Location = "Cragstone" }
                },
                ["Burden / Pack Augs"] = new List<AugmentationInfo>
                {
                    new AugmentationInfo { Name = "Extra Carrying Capacity", IntId = 230, Repeatable = 5, Trainer = "Husoon", Location = "Zaikhal" },
                    new AugmentationInfo { Name = "Extra Pack Slot", IntId = 229, Repeatable = 1, Trainer = "Dumida bint Ruminre", Location = "Zaikhal" },
                    new AugmentationInfo { Name = "Infused War Magic", IntId = 297, Repeatable = 1, Trainer = "Raphel Detante", Location = "Silyun" },
                    new AugmentationInfo { Name = "Infused Void Magic", IntId = 328, Repeatable = 1, Trainer = "Morathe", Location = "Candeth Keep" },
                    new AugmentationInfo { Name = "Infused Creature Magic", IntId = 294, Repeatable = 1, Trainer = "Gustuv Lansdown", Location = "Cragstone" },
                    new AugmentationInfo { Name = "Infused Life Magic", IntId = 296, Repeatable = 1, Trainer = "Akemi Fei", Location = "Hebian-To" },
                    new AugmentationInfo { Name = "Infused Item Magic", IntId = 295, Repeatable = 1, Trainer = "Gan Fo", Location = "Hebian-To" }
                },
                ["Misc Augs"] = new List<AugmentationInfo>
                {
                    new AugmentationInfo { Name = "10% Health Increase", IntId = null, Repeatable = 1, Trainer = "Donatello Linante", Location = "Silyun" },
                    new AugmentationInfo { Name = "Increased Spell Duration", IntId = 238, Repeatable = 5, Trainer = "Nawamara Ujio", Location = "Mayoi" },
                    new AugmentationInfo { Name = "Faster HP Regen", IntId = 237, Repeatable = 2, Trainer = "Alison Dulane", Location = "Bandit Castle" },
                    new AugmentationInfo { Name = "5% Experience Increase", IntId = 234, Repeatable = 1, Trainer = "Rickard Dumalia", Location = "Silyun" }
                },
                ["Salvage Augs"] = new List<AugmentationInfo>
                {
                    new AugmentationInfo { Name = "Specialized Weapon Tinkering", IntId = 228, Repeatable = 1, Trainer = "Lenor Turk", Location = "Cragstone" },
                    new AugmentationInfo { Name = "Specialized Armor Tinkering", IntId = 226, Repeatable = 1, Trainer = "Joshun Felden", Location = "Cragstone" },
                    new AugmentationInfo { Name = "Specialized Item Tinkering", IntId = 225, Repeatable = 1, Trainer = "Brienne Carlus", Location = "Cragstone" },
                    new AugmentationInfo { Name = "Specialized Magic Item Tinkering", IntId = 227, Repeatable = 1, Trainer = "Burrell Sammrun", Location = "Cragstone" },
                    new AugmentationInfo { Name = "Specialized Salvaging", IntId = 224, Repeatable = 1, Trainer = "Robert Crow", Location = "Cragstone" },
                    new AugmentationInfo { Name = "25% More Salvage", IntId = 235, Repeatable = 4, Trainer = "Kris Cennis", Location = "Cragstone" },
                    new AugmentationInfo { Name = "5% Imbue Chance", IntId = 236, Repeatable = 1, Trainer = "Lug", Location = "Oolutanga's Refuge" }
                },
                ["Stat Augs"] = new List<AugmentationInfo>
                {
                    new AugmentationInfo { Name = "All Stats", IntId = 217, Repeatable = 10, Trainer = "", Location = "" },
                    new AugmentationInfo { Name = "Strength", IntId = 218, Repeatable = 10, Trainer = "Fiun Luunere", Location = "Fiun Outpost" },
                    new AugmentationInfo { Name = "Endurance", IntId = 219, Repeatable = 10, Trainer = "Fiun Ruun", Location = "Fiun Outpost" },
                    new AugmentationInfo { Name = "Coordination", IntId = 220, Repeatable = 10, Trainer = "Fiun Bayaas", Location = "Fiun Outpost" },
                    new AugmentationInfo { Name = "Quickness", IntId = 221, Repeatable = 10, Trainer = "Fiun Riish", Location = "Fiun Outpost" },
                    new AugmentationInfo { Name = "Focus", IntId = 222, Repeatable = 10, Trainer = "Fiun Vasherr", Location = "Fiun Outpost" },
                    new AugmentationInfo { Name = "Self", IntId = 223, Repeatable = 10, Trainer = "Fiun Noress", Location = "Fiun Outpost" }
                },
                ["Resistance Augs"] = new List<AugmentationInfo>
                {
                    new AugmentationInfo { Name = "All Resistances", IntId = 239, Repeatable = 2, Trainer = "", Location = "" },
                    new AugmentationInfo { Name = "Blunt", IntId = 242, Repeatable = 2, Trainer = "Nawamara Dia", Location = "Hebian-To" },
                    new AugmentationInfo { Name = "Pierce", IntId = 241, Repeatable = 2, Trainer = "Kyujo Rujen", Location = "Hebian-To" },
                    new AugmentationInfo { Name = "Slashing", IntId = 240, Repeatable = 2, Trainer = "Ilin Wis", Location = "Hebian-To" },
                    new AugmentationInfo { Name = "Fire", IntId = 244, Repeatable = 2, Trainer = "Rikshen Ri", Location = "Hebian-To" },
                    new AugmentationInfo { Name = "Frost", IntId = 245, Repeatable = 2, Trainer = "Lu Bao", Location = "Hebian-To" },
                    new AugmentationInfo { Name = "Acid", IntId = 243, Repeatable = 2, Trainer = "Shujio Milao", Location = "Hebian-To" },
                    new AugmentationInfo { Name = "Lightning", IntId = 246, Repeatable = 2, Trainer = "Enli Yuo", Location = "Hebian-To" }
                }
            };
        }

        /// <summary>
        /// Builds two aura groups. The Seer rows carry a QuestFlag naming the loyalty they depend
        /// on; Nalicana rows leave it null.
        /// </summary>
        private void InitializeLuminanceAuraData()
        {
            LuminanceAuraCategories = new Dictionary<string, List<LuminanceAuraInfo>>
            {
                ["Nalicana Auras"] = new List<LuminanceAuraInfo>
                {
                    new LuminanceAuraInfo { Name = "+1 Aetheria Proc Rating", IntId = 338, Cap = 5 },
                    new LuminanceAuraInfo { Name = "+1 Damage Reduction Rating", IntId = 334, Cap = 5 },
                    new LuminanceAuraInfo { Name = "+1 Crit Reduction Rating", IntId = 336, Cap = 5 },
                    new LuminanceAuraInfo { Name = "+1 Damage Rating", IntId = 333, Cap = 5 },
                    new LuminanceAuraInfo { Name = "+1 Crit Damage Rating", IntId = 335, Cap = 5 },
                    new LuminanceAuraInfo { Name = "+1 Heal Rating", IntId = 342, Cap = 5 },
                    new LuminanceAuraInfo { Name = "+1 Equipment Mana Rating", IntId = 339, Cap = 5 },
                    new LuminanceAuraInfo { Name = "+1 Mana Stone Rating", IntId = 340, Cap = 5 },
                    new LuminanceAuraInfo { Name = "+1 Crafting Skills", IntId = 343, Cap = 5 },
                    new LuminanceAuraInfo { Name = "+1 All Skills", IntId = 365, Cap = 10 }
                },
                ["Seer Auras"] = new List<LuminanceAuraInfo>
                {
                    new LuminanceAuraInfo { Name = "(Ka'hiri) +2 Specialized Skills", IntId = 344, Cap = 5, QuestFlag = "LoyalToKahiri" },
                    new LuminanceAuraInfo { Name = "(Ka'hiri) +1 Damage Rating", IntId = 333, Cap = 5, QuestFlag = "LoyalToKahiri" },
                    new LuminanceAuraInfo { Name = "(Shade of Lady Adja) +2 Specialized Skills", IntId = 344, Cap = 5, QuestFlag = "LoyalToShadeOfLadyAdja" },
                    new LuminanceAuraInfo { Name = "(Shade of Lady Adja) +1 Damage Reduction Rating", IntId = 334, Cap = 5, QuestFlag = "LoyalToShadeOfLadyAdja" },
                    new LuminanceAuraInfo { Name = "(Liam of Gelid) +1 Damage Rating", IntId = 333, Cap = 5, QuestFlag = "LoyalToLiamOfGelid" },
                    new LuminanceAuraInfo { Name = "(Liam of Gelid) +1 Crit Damage Rating", IntId = 335, Cap = 5, QuestFlag = "LoyalToLiamOfGelid" },
                    new LuminanceAuraInfo { Name = "(Lord Tyragar) +1 Crit Reduction Rating", IntId = 336, Cap = 5, QuestFlag = "LoyalToLordTyragar" },
                    new LuminanceAuraInfo { Name = "(Lord Tyragar) +1 Damage Reduction Rating", IntId = 334, Cap = 5, QuestFlag = "LoyalToLordTyragar" }
                }
            };
        }

        /// <summary>
        /// Builds the recall list with IsKnown false and IconId 0, so the first RefreshRecallSpells
        /// fills both.
        /// </summary>
        private void InitializeRecallSpellData()
        {
            RecallSpells = new List<RecallSpellInfo>
            {
                new RecallSpellInfo { Name = "Recall the Sanctuary", SpellId = 2023, Category = "Basic Recalls" },
                new RecallSpellInfo { Name = "Aerlinthe Recall", SpellId = 2041, Category = "Island Recalls" },
                new RecallSpellInfo { Name = "Mount Lethe Recall", SpellId = 2813, Category = "Island Recalls" },
                new RecallSpellInfo { Name = "Recall Aphus Lassel", SpellId = 2931, Category = "Island Recalls" },
                new RecallSpellInfo { Name = "Ulgrim's Recall", SpellId = 2941, Category = "Special Recalls" },
                new RecallSpellInfo { Name = "Recall to the Singularity Caul", SpellId = 2943, Category = "Island Recalls" },
                new RecallSpellInfo { Name = "Glenden Wood Recall", SpellId = 3865, Category = "Town Recalls" },
                new RecallSpellInfo { Name = "Bur Recall", SpellId = 4084, Category = "Town Recalls" },
                new RecallSpellInfo { Name = "Call of the Mhoire Forge", SpellId = 4128, Category = "Special Recalls" },
                new RecallSpellInfo { Name = "Paradox-touched Olthoi Infested Area Recall", SpellId = 4198, Category = "Special Recalls" },
                new RecallSpellInfo { Name = "Colosseum Recall", SpellId = 4213, Category = "Special Recalls" },
                new RecallSpellInfo { Name = "Return to the Keep", SpellId = 4214, Category = "Special Recalls" },
                new RecallSpellInfo { Name = "Gear Knight Invasion Area Camp Recall", SpellId = 5330, Category = "Special Recalls" },
                new RecallSpellInfo { Name = "Lost City of Neftet Recall", SpellId = 5541, Category = "Special Recalls" },
                new RecallSpellInfo { Name = "Rynthid Recall", SpellId = 6150, Category = "Special Recalls" },
                new RecallSpellInfo { Name = "Viridian Rise Recall", SpellId = 6321, Category = "Special Recalls" },
                new RecallSpellInfo { Name = "Viridian Rise Great Tree Recall", SpellId = 6322, Category = "Special Recalls" },
            };
        }

        /// <summary>
        /// Creates an empty dictionary so that SocietyQuests is non-null for callers.
        /// </summary>
        private void InitializeSocietyQuestData()
        {
            SocietyQuests = new Dictionary<string, List<SocietyQuestInfo>>();
        }

        /// <summary>
        /// Builds two flag groups. Skill-credit rows are read as solve counts and aetheria rows as
        /// stamp checks.
        /// </summary>
        private void InitializeCharacterFlagData()
        {
            CharacterFlags = new Dictionary<string, List<CharacterFlagInfo>>
            {
                ["Additional Skill Credits"] = new List<CharacterFlagInfo>
                {
                    new CharacterFlagInfo { Name = "+1 Skill Lum Aura", QuestFlag = "lumaugskillquest", InfoType = QuestInfoType.SolveCount },
                    new CharacterFlagInfo { Name = "+1 Skill Aun Ralirea", QuestFlag = "arantahkill1", InfoType = QuestInfoType.SolveCount },
                    new CharacterFlagInfo { Name = "+1 Skill Chasing Oswald", QuestFlag = "oswaldmanualcompleted", InfoType = QuestInfoType.SolveCount },
                },
                ["Aetheria"] = new List<CharacterFlagInfo>
                {
                    new CharacterFlagInfo { Name = "Blue Aetheria (75)", QuestFlag = "efulcentermanafieldused", InfoType = QuestInfoType.StampCheck },
                    new CharacterFlagInfo { Name = "Yellow Aetheria (150)", QuestFlag = "efmlcentermanafieldused", InfoType = QuestInfoType.StampCheck },
                    new CharacterFlagInfo { Name = "Red Aetheria (225)", QuestFlag = "efllcentermanafieldused", InfoType = QuestInfoType.StampCheck },
                }
            };
        }

        /// <summary>
        /// The two skill categories and Attributes start empty: skills are filled per character by
        /// PopulateCharacterSkills, and attributes are added by MatchAttribute when a cantrip is
        /// found. The eight protection aura slots are pre-seeded as "N/A"/White, so they exist even
        /// when no ward cantrip is active.
        /// </summary>
        private void InitializeCantripData()
        {
            Cantrips = new Dictionary<string, Dictionary<string, CantripInfo>>
            {
                ["Specialized Skills"] = new Dictionary<string, CantripInfo>(),
                ["Trained Skills"] = new Dictionary<string, CantripInfo>(),
                ["Attributes"] = new Dictionary<string, CantripInfo>(),
                ["Protection Auras"] = new Dictionary<string, CantripInfo>
                {
                    ["Armor"] = new CantripInfo { Name = "Armor", Value = "N/A", Color = Color.White },
                    ["Bludgeoning Ward"] = new CantripInfo { Name = "Bludgeoning Ward", Value = "N/A", Color = Color.White },
                    ["Piercing Ward"] = new CantripInfo { Name = "Piercing Ward", Value = "N/A", Color = Color.White },
                    ["Slashing Ward"] = new CantripInfo { Name = "Slashing Ward", Value = "N/A", Color = Color.White },
                    ["Flame Ward"] = new CantripInfo { Name = "Flame Ward", Value = "N/A", Color = Color.White },
                    ["Frost Ward"] = new CantripInfo { Name = "Frost Ward", Value = "N/A", Color = Color.White },
                    ["Acid Ward"] = new CantripInfo { Name = "Acid Ward", Value = "N/A", Color = Color.White },
                    ["Storm Ward"] = new CantripInfo { Name = "Storm Ward", Value = "N/A", Color = Color.White }
                }
            };
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Refreshes every catalogue except weapons; RefreshWeapons must be called on its own. Each
        /// step catches its own errors, so a failure in one does not stop the steps after it.
        /// </summary>
        public void RefreshAll()
        {
            // Runs first so lastUpdateTime marks when this refresh pass began.
            RefreshCachedData();
            RefreshAugmentations();
            RefreshLuminanceAuras();
            RefreshRecallSpells();
            RefreshSocietyQuests();
            RefreshFacilityHubQuests();
            RefreshCharacterFlags();
            RefreshCantrips();
        }

        /// <summary>
        /// Only stamps lastUpdateTime with the local clock when a character name is available;
        /// nothing else is cached here.
        /// </summary>
        public void RefreshCachedData()
        {
            try
            {
                // The null-conditional chain gives null when CoreManager.Current or
                // CharacterFilter is missing, as well as when the name is null, so all three cases
                // skip the update.
                if (CoreManager.Current?.CharacterFilter?.Name != null)
                {
                    var character = CoreManager.Current.CharacterFilter;
                    // Just track that we have valid character data
                    lastUpdateTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"Error refreshing cached data: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads each augmentation's count from the character. Every failure along the way sets
        /// that entry's CurrentValue to 0 rather than keeping the previous value. The health
        /// augmentation, which has no IntId, is counted from inventory instead.
        /// </summary>
        public void RefreshAugmentations()
        {
            try
            {
                // Returns before touching any entry when no character is available, so earlier
                // values remain as they were.
                if (CoreManager.Current?.CharacterFilter?.Name == null) return;

                foreach (var category in AugmentationCategories)
                {
                    foreach (var aug in category.Value)
                    {
                        // Rows with an IntId are read from character properties; the only null-id
                        // row is handled by its Name in the else branch.
                        if (aug.IntId.HasValue)
                        {
                            try
                            {
                                // Use the same approach as the legacy plugin - direct character property query
                                if (CoreManager.Current?.CharacterFilter != null)
                                {
                                    var charFilter = CoreManager.Current.CharacterFilter;
                                    // Looks up the character's own world object by id. When none
                                    // exists the value is forced to 0, even though GetCharProperty
                                    // itself only needs charFilter.
                                    var character = CoreManager.Current.WorldFilter[charFilter.Id];
                                    
                                    // Try direct character property access first (most reliable)
                                    if (character != null)
                                    {
                                        try
                                        {
                                            // This is the method that works in the legacy plugin
                                            aug.CurrentValue = charFilter.GetCharProperty(aug.IntId.Value);
                                        }
                                        catch
                                        {
                                            // If direct character property fails, try WorldObject.Values as fallback
                                            try
                                            {
                                                // Fallback path: looks up a public instance method
                                                // named Values that takes exactly one int on the
                                                // world object's runtime type. If no such method
                                                // exists the value is 0.
                                                var valuesMethod = character.GetType().GetMethod("Values", new Type[] { typeof(int) });
                                                if (valuesMethod != null)
                                                {
                                                    // The invoked result is unboxed straight to int; a
                                                    // non-int return throws, and the catch below turns
                                                    // that into 0.
                                                    aug.CurrentValue = (int)valuesMethod.Invoke(character, new object[] { aug.IntId.Value });
                                                }
                                                else
                                                {
                                                    aug.CurrentValue = 0;
                                                }
                                            }
                                            catch
                                            {
                                                aug.CurrentValue = 0;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // No world object for the character, so the count is
                                        // reported as 0.
                                        aug.CurrentValue = 0;
                                    }
                                }
                                else
                                {
                                    aug.CurrentValue = 0;
                                }
                            }
                            catch
                            {
                                // Catches anything thrown outside the inner fallbacks, such as the
                                // WorldFilter lookup, and records 0 for this entry only; the loop
                                // goes on to the next augmentation.
                                aug.CurrentValue = 0;
                            }
                        }
                        else
                        {
                            // Handle special cases for augmentations without specific IDs
                            // The health augmentation is counted from the Asheron's Lesser
                            // Benediction items in the pack.
                            if (aug.Name == "10% Health Increase")
                            {
                                // Matching is by exact Name text, so renaming this row in the
                                // catalogue would leave its CurrentValue unchanged at whatever it
                                // was before.
                                aug.CurrentValue = CountAsheronsLesserBenediction();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"Error refreshing augmentations: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds up the stack sizes of every inventory item whose name contains the benediction
        /// text. For example, stacks of 3 and 1 give 4. A stack whose count reads as 0 or below
        /// still counts as 1, and an item whose count cannot be read also counts as 1. If the
        /// inventory itself cannot be read, the error goes to chat and the result is 0.
        /// </summary>
        private int CountAsheronsLesserBenediction()
        {
            try
            {
                int total = 0;
                
                // Scans the whole inventory each call; nothing is cached between refreshes.
                foreach (var item in CoreManager.Current.WorldFilter.GetInventory())
                {
                    // String.Contains is an ordinal, case-sensitive substring test, so the item
                    // name must contain this exact text, though other words may come before or
                    // after it.
                    if (item.Name.Contains("Asheron's Lesser Benediction"))
                    {
                        try
                        {
                            var valuesMethod = item.GetType().GetMethod("Values", new Type[] { typeof(int) });
                            if (valuesMethod != null)
                            {
                                // Reads the stack count through the same reflected Values(int)
                                // method used for augmentations, passing the StackCount key as an
                                // int.
                                int stackValue = (int)valuesMethod.Invoke(item, new object[] { (int)LongValueKey.StackCount });
                                // Math.Max keeps each matching item worth at least 1; e.g. a stack
                                // count of 0 adds 1, and 5 adds 5.
                                total += Math.Max(1, stackValue);
                            }
                            else
                            {
                                // No Values(int) method on this item type, so the item counts as a
                                // single unit.
                                total += 1;
                            }
                        }
                        catch
                        {
                            total += 1;
                        }
                    }
                }
                
                // 0 when no inventory item matches.
                return total;
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"Error counting Asheron's Lesser Benediction: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Reads each aura's CurrentValue from the character property named by its IntId. A failed
        /// read sets that one entry to 0, and the other entries are still refreshed.
        /// </summary>
        public void RefreshLuminanceAuras()
        {
            try
            {
                // Without a character, no entries are touched and earlier values remain.
                if (CoreManager.Current?.CharacterFilter?.Name == null) return;

                // The same CharacterFilter instance is used for every aura in this pass.
                var character = CoreManager.Current.CharacterFilter;

                foreach (var category in LuminanceAuraCategories)
                {
                    foreach (var aura in category.Value)
                    {
                        // A per-aura try, so an id the client cannot read only zeroes that aura.
                        try
                        {
                            // Use the same approach as the legacy plugin - get luminance as character property
                            aura.CurrentValue = character.GetCharProperty(aura.IntId);
                        }
                        catch
                        {
                            // A failed read is recorded as 0, which shows the same as an aura with
                            // no points.
                            aura.CurrentValue = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"Error refreshing luminance auras: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets IsKnown for every recall spell from the logged-in character's spellbook and
        /// resolves each spell's icon the first time it is needed.
        /// </summary>
        public void RefreshRecallSpells()
        {
            try
            {
                // Use the same approach as the legacy plugin - get main character spell book
                if (CoreManager.Current?.CharacterFilter?.Name == null) return;

                var character = CoreManager.Current.CharacterFilter;
                // CoreManager.Current.CharacterFilter already provides the main character spell book
                // No need to filter by ObjectId as that references the main character being logged in
                int knownCount = 0;

                foreach (var recall in RecallSpells)
                {
                    try
                    {
                        // Asks the character filter directly by spell id; the spell's Category
                        // plays no part here.
                        recall.IsKnown = character.IsSpellKnown(recall.SpellId);
                        if (recall.IsKnown) knownCount++;

                        // Try to get spell icon using a multi-step approach
                        if (recall.IconId == 0)
                        {
                            // GetSpellIcon does not return 0, so after this line IconId is
                            // non-zero and later refreshes skip the lookup.
                            recall.IconId = GetSpellIcon(recall.SpellId);
                        }
                    }
                    catch
                    {
                        // If IsSpellKnown throws, the spell is shown as unknown and the icon
                        // lookup for it is skipped on this pass.
                        recall.IsKnown = false;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"Error refreshing recall spells: {ex.Message}");
            }
        }

        /// <summary>
        /// Resolves a spell's icon in three tiers: GetRealSpellIcon (reflection, then its own
        /// table), then a recall-specific table with the 0x06000000 offset added, then the default
        /// 0x06002D14. No recall spell id appears in GetRealSpellIcon's table, so recalls reach the
        /// second tier whenever the reflection path finds nothing. For example, 2023 maps to 2943,
        /// giving 2943 + 0x06000000.
        /// </summary>
        private int GetSpellIcon(int spellId)
        {
            try
            {
                // Try multiple approaches to get the correct spell icon
                
                // Approach 1: Use FileService spell table directly to get the real icon data
                int realIcon = GetRealSpellIcon(spellId);
                // Any non-zero value from the first tier wins. Values read by reflection come back
                // as read, while table values already include the offset.
                if (realIcon != 0)
                {
                    return realIcon;
                }

                // Approach 2: Hardcoded common spell icons as last resort
                // These are the actual values from the spell database (without embedded dat flag 0x06000000)
                var commonSpellIcons = new Dictionary<int, int>
                {
                    { 2023, 2943 }, // Recall the Sanctuary
                    { 2041, 2814 }, // Aerlinthe Recall  
                    { 2813, 2813 }, // Mount Lethe Recall
                    { 2931, 2931 }, // Recall Aphus Lassel
                    { 2943, 2943 }, // Recall to the Singularity Caul
                    { 3865, 3864 }, // Glenden Wood Recall
                    { 4084, 4084 }, // Bur Recall
                    { 2941, 2814 }, // Ulgrim's Recall
                    { 4128, 4128 }, // Call of the Mhoire Forge
                    { 4198, 4197 }, // Paradox-touched Olthoi Infested Area Recall
                    { 4213, 4213 }, // Colosseum Recall
                    { 4214, 4199 }, // Return to the Keep
                    { 5330, 5175 }, // Gear Knight Invasion Area Camp Recall
                    { 5541, 5541 }, // Lost City of Neftet Recall
                    { 6150, 6150 }, // Rynthid Recall
                    { 6321, 6321 }, // Viridian Rise Recall
                    { 6322, 6322 }  // Viridian Rise Great Tree Recall
                };

                if (commonSpellIcons.ContainsKey(spellId))
                {
                    // The table stores values without the offset, so it is added here; e.g. 3865
                    // maps to 3864 and becomes 0x06000000 + 3864.
                    return commonSpellIcons[spellId] + 0x06000000;
                }

                // Approach 3: Default recall spell icon as absolute last resort
                return 0x06002D14;
            }
            catch
            {
                // Any exception in this method still yields the default icon rather than 0.
                return 0x06002D14; // Default fallback icon
            }
        }

        /// <summary>
        /// Tries to read a spell's icon from Decal's FileService spell table by reflection. It
        /// first looks at the non-public m_pSpell object, probing several Icon-like property and
        /// field names, then looks at public properties on the spell object itself. The first
        /// positive int or uint it finds is returned as is. Failing all of that, it uses a
        /// hardcoded table and adds 0x06000000, and returns 0 when the spell id is not in that
        /// table.
        /// </summary>
        private int GetRealSpellIcon(int spellId)
        {
            try
            {
                // First try to get icon from actual spell data
                try
                {
                    // If CoreManager.Current is null this throws, and the inner catch sends
                    // control to the table lookup below.
                    var fileService = CoreManager.Current.Filter<FileService>();
                    // With no spell table loaded, the reflection steps are skipped entirely.
                    if (fileService?.SpellTable != null)
                    {
                        // Looks up the spell by id; a null result also falls through to the table.
                        var spell = fileService.SpellTable.GetById(spellId);
                        if (spell != null)
                        {
                            // Access the underlying SpellBase structure that contains Icon field
                            var spellType = spell.GetType();
                            
                            // Try to get the m_pSpell field which contains the real SpellBase
                            var spellBaseField = spellType.GetField("m_pSpell", 
                                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            
                            // The m_pSpell field is searched on the spell's runtime type as a
                            // non-public instance field. When it is absent, only the
                            // public-property probe below runs.
                            if (spellBaseField != null)
                            {
                                // A null inner object skips the name probing and goes straight to
                                // the public-property probe on the spell.
                                var spellBase = spellBaseField.GetValue(spell);
                                if (spellBase != null)
                                {
                                    // Try to access Icon field from SpellBase
                                    var spellBaseType = spellBase.GetType();
                                    
                                    // Try different field/property name variations
                                    string[] iconProps = { "Icon", "icon", "IconId", "iconId", "IconID", "iconID" };
                                    
                                    // For each candidate name, a property is tried first and then
                                    // a field of the same name. A zero, negative or non-integer
                                    // value does not stop the search, which moves on to the next
                                    // name.
                                    foreach (string propName in iconProps)
                                    {
                                        try
                                        {
                                            // Public and non-public instance properties are both
                                            // searched, so the casing variants in the name list
                                            // all get a chance to match.
                                            var prop = spellBaseType.GetProperty(propName, 
                                                System.Reflection.BindingFlags.Public | 
                                                System.Reflection.BindingFlags.NonPublic | 
                                                System.Reflection.BindingFlags.Instance);
                                            
                                            if (prop != null)
                                            {
                                                // Passing null for the index arguments only works
                                                // for non-indexed properties; an indexed property
                                                // would throw, and the per-name catch skips it.
                                                var value = prop.GetValue(spellBase, null);
                                                
                                                // Only int and uint values are accepted; any other
                                                // numeric type falls through to the field check.
                                                if (value is int)
                                                {
                                                    int iconValue = (int)value;
                                                    if (iconValue > 0)
                                                    {
                                                        // Don't add back the type bits - they were stripped intentionally
                                                        return iconValue;
                                                    }
                                                }
                                                
                                                // A positive uint is cast to int before being
                                                // returned.
                                                if (value is uint)
                                                {
                                                    uint iconValue = (uint)value;
                                                    if (iconValue > 0)
                                                    {
                                                        // Don't add back the type bits - they were stripped intentionally
                                                        return (int)iconValue;
                                                    }
                                                }
                                            }
                                            
                                            // The field of the same name is tried even when a
                                            // property exists but held no usable value.
                                            var field = spellBaseType.GetField(propName, 
                                                System.Reflection.BindingFlags.Public | 
                                                System.Reflection.BindingFlags.NonPublic | 
                                                System.Reflection.BindingFlags.Instance);
                                            
                                            if (field != null)
                                            {
                                                var value = field.GetValue(spellBase);
                                                
                                                if (value is int)
                                                {
                                                    int iconValue = (int)value;
                                                    if (iconValue > 0)
                                                    {
                                                        // Don't add back the type bits - they were stripped intentionally
                                                        return iconValue;
                                                    }
                                                }
                                                
                                                if (value is uint)
                                                {
                                                    uint iconValue = (uint)value;
                                                    if (iconValue > 0)
                                                    {
                                                        // Don't add back the type bits - they were stripped intentionally
                                                        return (int)iconValue;
                                                    }
                                                }
                                            }
                                        }
                                        catch
                                        {
                                            // Continue trying other properties
                                        }
                                    }
                                }
                            }
                            
                            // If direct access failed, try properties on the spell object
                            string[] spellProps = { "Icon", "IconId", "IconID" };
                            // Second chance on the outer spell object. Only public properties are
                            // searched, and only int values are accepted here.
                            foreach (string propName in spellProps)
                            {
                                // These three names are a subset of the names tried on the inner
                                // object.
                                var prop = spellType.GetProperty(propName, 
                                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                                if (prop != null)
                                {
                                    var value = prop.GetValue(spell, null);
                                    // A uint value is ignored at this step.
                                    if (value is int)
                                    {
                                        int iconValue = (int)value;
                                        if (iconValue > 0)
                                        {
                                            // Don't add back the type bits - they were stripped intentionally
                                            return iconValue;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Fall through to spell database lookup
                }
                
                // Icon IDs without embedded dat flag 0x06000000; later entries overwrite earlier ones
                var realSpellIcons = new Dictionary<int, int>
                {
                    [2091] = 0x534,
                    [4325] = 0x534,
                    [6107] = 0x534,
                    [2061] = 0x54A,
                    [4226] = 0x54A,
                    [6104] = 0x54A,
                    [2059] = 0x562,
                    [4296] = 0x562,
                    [6102] = 0x562,
                    [2081] = 0x581,
                    [4319] = 0x581,
                    [6106] = 0x581,
                    [2067] = 0x592,
                    [4304] = 0x592,
                    [6105] = 0x592,
                    [2091] = 0x5AA,
                    [4329] = 0x5AA,
                    [6101] = 0x5AA,
                    [2113] = 0x524,
                    [4291] = 0x524,
                    [6095] = 0x524,
                    [2245] = 0x3FF,
                    [4306] = 0x3FF,
                    [6096] = 0x3FF,
                    [2244] = 0x45A,
                    [4321] = 0x45A,
                    [6097] = 0x45A,
                    [2243] = 0x472,
                    [4293] = 0x472,
                    [6098] = 0x472,
                    [2157] = 0x448,
                    [4309] = 0x448,
                    [6100] = 0x448,
                    [2158] = 0x40B,
                    [4294] = 0x40B,
                    [6099] = 0x40B,
                    [2149] = 0x436,
                    [4290] = 0x436,
                    [6094] = 0x436,
                    [2159] = 0x489,
                    [4322] = 0x489,
                    [6079] = 0x489,
                    [2249] = 0x262,
                    [4314] = 0x262,
                    [6067] = 0x262,
                    [2248] = 0x232,
                    [4312] = 0x232,
                    [6051] = 0x232,
                    [2247] = 0x61A,
                    [4311] = 0x61A,
                    [6055] = 0x61A,
                    [2156] = 0x262,
                    [4700] = 0x262,
                    [6044] = 0x262,
                    [2183] = 0x27A,
                    [4715] = 0x27A,
                    [6075] = 0x27A,
                    [2215] = 0x24A,
                    [4689] = 0x24A,
                    [6042] = 0x24A,
                    [2249] = 0x292,
                    [4697] = 0x292,
                    [6043] = 0x292,
                    [5427] = 0x152A,
                    [5428] = 0x152A,
                    [5429] = 0x152A,
                    [2223] = 0x20A,
                    [4624] = 0x20A,
                    [6073] = 0x20A,
                    [2226] = 0x147,
                    [4639] = 0x147,
                    [6074] = 0x147,
                    [2227] = 0x15E,
                    [4638] = 0x15E,
                    [6072] = 0x15E,
                    [2230] = 0x1D9,
                    [4713] = 0x1D9,
                    [6071] = 0x1D9,
                    [2152] = 0x292,
                    [4705] = 0x292,
                    [6048] = 0x292
                };

                // The index initializer above assigns keys in order, so a repeated key keeps its
                // last value. For example, 2091 ends up as 0x5AA and resolves to 0x060005AA, and
                // 2249 resolves to 0x06000292.
                if (realSpellIcons.ContainsKey(spellId))
                {
                    return realSpellIcons[spellId] + 0x06000000;
                }

                // If no mapping found, return 0 to let other methods try
                return 0;
            }
            catch
            {
                // 0 signals "not found" to GetSpellIcon and DetectCantrip, which then pick their
                // own fallbacks.
                return 0;
            }
        }

        public void RefreshSocietyQuests()
        {
        }

        public void RefreshFacilityHubQuests()
        {
        }

        public void RefreshCharacterFlags()
        {
        }

        /// <summary>
        /// Rebuilds the cantrip view for the current character. It recreates the skill slots from
        /// the character's training, resets every slot to "N/A"/White, and walks the active
        /// enchantments, passing each spell with a cantrip level to DetectCantrip. Finally it
        /// recomputes the browser icon for each slot. It only reads enchantments, so cantrips that
        /// have expired disappear on the next refresh.
        /// </summary>
        public void RefreshCantrips()
        {
            try
            {
                // Basic validation - just check if we have valid character
                if (CoreManager.Current?.CharacterFilter?.Name == null) return;
                
                var character = CoreManager.Current.CharacterFilter;
                var world = CoreManager.Current.WorldFilter;

                // Without a world object for the character it returns before clearing anything, so
                // the previous cantrip values stay in place.
                if (world[character.Id] == null) return;

                // Always clear and repopulate character skills to handle character switching
                Cantrips["Specialized Skills"].Clear();
                // Both skill categories are emptied and rebuilt so that skills belonging to a
                // previously logged-in character do not linger. Attributes and Protection Auras
                // keep their keys and are only reset by the loop below.
                Cantrips["Trained Skills"].Clear();
                
                // First populate character skills to ensure we have skill entries
                PopulateCharacterSkills(character);
                
                // Resets every slot, including the freshly created skill slots, so only
                // enchantments found in this pass set a level.
                foreach (var category in Cantrips)
                    foreach (var cantrip in category.Value.Values)
                    {
                        cantrip.Value = "N/A";
                        cantrip.Color = Color.White;
                    }

                // Process actual enchantments from the underlying character stats
                try
                {
                    // Reads the count from the underlying COM character stats; if this throws, the
                    // error goes to chat and the icon step below still runs on the reset slots.
                    int enchantmentCount = character.Underlying.EnchantmentCount;

                    for (int i = 0; i < enchantmentCount; i++)
                    {
                        // Declared outside the try so the finally block can release it even when
                        // reading the spell throws.
                        Decal.Interop.Filters.Enchantment enchantment = null;
                        try
                        {
                            enchantment = character.Underlying.get_Enchantment(i);
                            // A null enchantment is skipped; the finally block still runs and has
                            // nothing to release.
                            if (enchantment == null) continue;

                            // Only spells whose CantripLevel is above 0 go on to detection; all
                            // other buffs are ignored.
                            var spell = SpellManager.GetSpell(enchantment.SpellID);

                            // DetectCantrip works from the spell's name, so it receives only the
                            // spell id.
                            if (spell != null && spell.CantripLevel > 0)
                            {
                                DetectCantrip(enchantment.SpellID);
                            }
                        }
                        catch
                        {
                            // Skip enchantments that can't be read
                        }
                        finally
                        {
                            if (enchantment != null)
                            {
                                // Each enchantment COM wrapper is released inside the loop, so
                                // wrappers do not pile up across many enchantments and repeated
                                // refreshes.
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(enchantment);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginCore.WriteToChat($"FlagTracker: Error accessing character enchantments: {ex.Message}");
                }

                // Compute browser icon for each cantrip
                foreach (var category in Cantrips)
                    foreach (var cantrip in category.Value.Values)
                        cantrip.ComputedIconId = ComputeCantripIcon(cantrip);
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"Error refreshing cantrips: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates a "N/A" slot in Specialized or Trained Skills for each skill id 1–54 the
        /// character has at that training level. Untrained skills get no slot, and MatchSkill can
        /// only record cantrips for skills that have one. Ids listed in SkillCantripReplacements
        /// are stored under the cantrip-style key instead of the skill name; e.g. skill 6 (Melee
        /// Defense) specialized becomes Cantrips["Specialized Skills"]["Invulnerability"].
        /// </summary>
        private void PopulateCharacterSkills(CharacterFilter characterFilter)
        {
            try
            {
                // Define skill mappings from CharFilterSkillType to actual skill names
                var skillMappings = new Dictionary<int, string>
                {
                    { 1, "Axe" },
                    { 2, "Bow" },
                    { 3, "Crossbow" },
                    { 4, "Dagger" },
                    { 5, "Mace" },
                    { 6, "Melee Defense" },
                    { 7, "Missile Defense" },
                    { 8, "Sling" },
                    { 9, "Spear" },
                    { 10, "Staff" },
                    { 11, "Sword" },
                    { 12, "Thrown Weapons" },
                    { 13, "Unarmed Combat" },
                    { 14, "Arcane Lore" },
                    { 15, "Magic Defense" },
                    { 16, "Mana Conversion" },
                    { 17, "Spellcraft" },
                    { 18, "Item Tinkering" },
                    { 19, "Assess Person" },
                    { 20, "Deception" },
                    { 21, "Healing" },
                    { 22, "Jump" },
                    { 23, "Lockpick" },
                    { 24, "Run" },
                    { 25, "Awareness" },
                    { 26, "Arms and Armor Repair" },
                    { 27, "Assess Creature" },
                    { 28, "Weapon Tinkering" },
                    { 29, "Armor Tinkering" },
                    { 30, "Magic Item Tinkering" },
                    { 31, "Creature Enchantment" },
                    { 32, "Item Enchantment" },
                    { 33, "Life Magic" },
                    { 34, "War Magic" },
                    { 35, "Leadership" },
                    { 36, "Loyalty" },
                    { 37, "Fletching" },
                    { 38, "Alchemy" },
                    { 39, "Cooking" },
                    { 40, "Salvaging" },
                    { 41, "Two Handed Combat" },
                    { 42, "Gearcraft" },
                    { 43, "Void Magic" },
                    { 44, "Heavy Weapons" },
                    { 45, "Light Weapons" },
                    { 46, "Finesse Weapons" },
                    { 47, "Missile Weapons" },
                    { 48, "Shield" },
                    { 49, "Dual Wield" },
                    { 50, "Recklessness" },
                    { 51, "Sneak Attack" },
                    { 52, "Dirty Fighting" },
                    { 53, "Threat Assessment" },
                    { 54, "Summoning" }
                };

                // Check all skills
                foreach (var skillMapping in skillMappings)
                {
                    try
                    {
                        // The int key is cast to CharFilterSkillType. If the indexer throws for an
                        // id, the catch below skips only that skill.
                        var skillInfo = characterFilter.Skills[(CharFilterSkillType)skillMapping.Key];
                        // A null skill entry gets no slot.
                        if (skillInfo == null) continue;

                        string skillName = skillMapping.Value;
                        
                        // Apply cantrip replacements if applicable
                        if (SkillCantripReplacements.ContainsKey(skillMapping.Key))
                        {
                            // The replacement name must be identical to the target value
                            // MatchSkill uses for the same skill, including its spelling, or the
                            // skill's cantrips will not be recorded.
                            skillName = SkillCantripReplacements[skillMapping.Key];
                        }

                        // Check training level
                        if (skillInfo.Training == TrainingType.Specialized)
                        {
                            // The indexer assignment overwrites any existing key rather than
                            // throwing, so a repeated name cannot break the loop.
                            Cantrips["Specialized Skills"][skillName] = new CantripInfo 
                            { 
                                Name = skillName, 
                                Value = "N/A", 
                                Color = System.Drawing.Color.White 
                            };
                        }
                        else if (skillInfo.Training == TrainingType.Trained)
                        {
                            // Trained skills go in their own category; MatchSkill checks
                            // Specialized first.
                            Cantrips["Trained Skills"][skillName] = new CantripInfo 
                            { 
                                Name = skillName, 
                                Value = "N/A", 
                                Color = System.Drawing.Color.White 
                            };
                        }
                    }
                    catch
                    {
                        // Skip skills that can't be accessed
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"Error populating character skills: {ex.Message}");
            }
        }

        /// <summary>
        /// Finds an icon for a skill id by trying, in order: the DAT skill table via
        /// GetRealSkillIconFromDat, a reflected Dat object on the skill wrapper, icon-named
        /// properties on the wrapper itself, and finally the hardcoded GetFallbackSkillIcon table.
        /// Every path returns a value, so the result is not null in practice. Values found by
        /// reflection get the 0x06000000 offset added here.
        /// </summary>
        private int? GetSkillIconId(int skillId)
        {
            try
            {
                var character = CoreManager.Current.CharacterFilter;
                // No character filter means the hardcoded table is used straight away.
                if (character == null) return GetFallbackSkillIcon(skillId);

                // Validate skill ID is within valid range (1-54)
                if (skillId < 1 || skillId > 54) return GetFallbackSkillIcon(skillId);

                try
                {
                    // The int id is cast to the filter's skill enum. A throw here is caught by the
                    // inner catch and leads to the hardcoded mapping.
                    var skillInfoWrapper = character.Skills[(CharFilterSkillType)skillId];
                    if (skillInfoWrapper == null) 
                    {
                        return GetFallbackSkillIcon(skillId);
                    }

                    // Use SkillInfoWrapper like VTClassic and plugins-collection do
                    
                    // First try to get the real icon directly from dat file like VTClassic does
                    int realIcon = GetRealSkillIconFromDat(skillId);
                    // GetRealSkillIconFromDat returns the raw value, so the offset is added here;
                    // e.g. a raw value of 0x1F9 becomes 0x060001F9.
                    if (realIcon > 0)
                    {
                        return realIcon + 0x06000000;
                    }
                    
                    // Try different ways to access the icon using reflection
                    var skillInfoType = skillInfoWrapper.GetType();
                    
                    // Try to get Dat property first (this is what VTClassic uses: ski.Dat.Icon)
                    var datProperty = skillInfoType.GetProperty("Dat", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    // Looks for a Dat property on the wrapper's runtime type, public or not. When
                    // it is absent or null, only the direct wrapper properties below are tried.
                    if (datProperty != null)
                    {
                        var datValue = datProperty.GetValue(skillInfoWrapper, null);
                        if (datValue != null)
                        {
                            var datType = datValue.GetType();
                            // Try all possible icon properties/fields in Dat
                            string[] iconNames = { "IconID", "Icon", "IconId", "uiGraphic", "GraphicID" };
                            // For each name, a property is tried first. If a property exists but
                            // holds no positive int or uint, the continue skips the field of the
                            // same name and moves to the next name.
                            foreach (string iconName in iconNames)
                            {
                                var iconProp = datType.GetProperty(iconName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                if (iconProp != null)
                                {
                                    var iconValue = iconProp.GetValue(datValue, null);
                                    if (iconValue is int iconInt && iconInt > 0)
                                    {
                                        return iconInt + 0x06000000;
                                    }
                                    if (iconValue is uint iconUint && iconUint > 0)
                                    {
                                        return (int)iconUint + 0x06000000;
                                    }
                                    // Skips the field check for this name because a property of
                                    // that name was already found.
                                    continue;
                                }
                                
                                // Also try as field
                                var iconField = datType.GetField(iconName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                if (iconField != null)
                                {
                                    var iconValue = iconField.GetValue(datValue);
                                    if (iconValue is int iconInt && iconInt > 0)
                                    {
                                        return iconInt + 0x06000000;
                                    }
                                    if (iconValue is uint iconUint && iconUint > 0)
                                    {
                                        return (int)iconUint + 0x06000000;
                                    }
                                }
                            }
                            
                            // Debug: List all properties of Dat object
                            var datProperties = datType.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            // Reached only when no icon was found on Dat. Every Dat property's
                            // name, value and type is then written to chat, one line each, so the
                            // chat output grows with the number of properties.
                            foreach (var prop in datProperties)
                            {
                                try
                                {
                                    var value = prop.GetValue(datValue, null);
                                    PluginCore.WriteToChat($"  {prop.Name}: {value} ({prop.PropertyType.Name})");
                                }
                                catch (Exception ex)
                                {
                                    PluginCore.WriteToChat($"  {prop.Name}: <error: {ex.Message}> ({prop.PropertyType.Name})");
                                }
                            }
                        }
                    }
                    
                    // Try direct icon properties on skillInfo
                    string[] skillInfoIconProps = { "IconID", "Icon", "IconId", "GraphicID" };
                    // Last reflection step. Only int values are accepted here, with the offset
                    // added.
                    foreach (string iconProp in skillInfoIconProps)
                    {
                        var prop = skillInfoType.GetProperty(iconProp, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        if (prop != null)
                        {
                            var value = prop.GetValue(skillInfoWrapper, null);
                            if (value is int iconInt && iconInt > 0)
                            {
                                return iconInt + 0x06000000;
                            }
                        }
                    }
                }
                catch
                {
                    // Fall through to hardcoded mapping
                }
                
                // Fallback to hardcoded mapping
                return GetFallbackSkillIcon(skillId);
            }
            catch
            {
                // Any exception thrown outside the inner try still ends in the hardcoded mapping.
                return GetFallbackSkillIcon(skillId);
            }
        }

        /// <summary>
        /// Maps a skill id to its display name; any id outside 1–54 gives "Unknown(id)", e.g. 60
        /// gives "Unknown(60)".
        /// </summary>
        private string GetSkillName(int skillId)
        {
            var skillNames = new Dictionary<int, string>
            {
                { 1, "Axe" }, { 2, "Bow" }, { 3, "Crossbow" }, { 4, "Dagger" }, { 5, "Mace" },
                { 6, "Melee Defense" }, { 7, "Missile Defense" }, { 8, "Sling" }, { 9, "Spear" }, { 10, "Staff" },
                { 11, "Sword" }, { 12, "Thrown Weapons" }, { 13, "Unarmed Combat" }, { 14, "Arcane Lore" }, { 15, "Magic Defense" },
                { 16, "Mana Conversion" }, { 17, "Spellcraft" }, { 18, "Item Tinkering" }, { 19, "Assess Person" }, { 20, "Deception" },
                { 21, "Healing" }, { 22, "Jump" }, { 23, "Lockpick" }, { 24, "Run" }, { 25, "Awareness" },
                { 26, "Arms and Armor Repair" }, { 27, "Assess Creature" }, { 28, "Weapon Tinkering" }, { 29, "Armor Tinkering" }, { 30, "Magic Item Tinkering" },
                { 31, "Creature Enchantment" }, { 32, "Item Enchantment" }, { 33, "Life Magic" }, { 34, "War Magic" }, { 35, "Leadership" },
                { 36, "Loyalty" }, { 37, "Fletching" }, { 38, "Alchemy" }, { 39, "Cooking" }, { 40, "Salvaging" },
                { 41, "Two Handed Combat" }, { 42, "Gearcraft" }, { 43, "Void Magic" }, { 44, "Heavy Weapons" }, { 45, "Light Weapons" },
                { 46, "Finesse Weapons" }, { 47, "Missile Weapons" }, { 48, "Shield" }, { 49, "Dual Wield" }, { 50, "Recklessness" },
                { 51, "Sneak Attack" }, { 52, "Dirty Fighting" }, { 53, "Threat Assessment" }, { 54, "Summoning" }
            };

            // ContainsKey then the indexer, so an unknown id never throws.
            return skillNames.ContainsKey(skillId) ? skillNames[skillId] : $"Unknown({skillId})";
        }

        /// <summary>
        /// Searches the FileService skill table for any method that takes one int or uint argument
        /// and whose name contains "Get" or "get" or is exactly "Item". Each one is invoked with
        /// the skill id, and the first result that has a positive icon under one of several names
        /// is returned. The value is returned without the 0x06000000 offset, and 0 means nothing
        /// was found.
        /// </summary>
        private int GetRealSkillIconFromDat(int skillId)
        {
            try
            {
                // Try to access DAT files directly like VTClassic does with Globals.SkillTable.Get<SkillTable>(skill_id).Icon
                var fileService = CoreManager.Current.Filter<FileService>();
                
                // Try different approaches to access skill table data
                if (fileService?.SkillTable != null)
                {
                    try
                    {
                        var skillTable = fileService.SkillTable;
                        var tableType = skillTable.GetType();
                        
                        // Try to find a way to get skill data by ID
                        // Look for methods that might take skill ID
                        var methods = tableType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        
                        foreach (var method in methods)
                        {
                            // A broad name filter, so unrelated getters can be invoked too. Their
                            // failures are swallowed by the per-method catch.
                            if (method.Name.Contains("Get") || method.Name.Contains("get") || method.Name == "Item")
                            {
                                var parameters = method.GetParameters();
                                // Only single-parameter methods whose parameter is int or uint are
                                // invoked.
                                if (parameters.Length == 1 && 
                                    (parameters[0].ParameterType == typeof(int) || parameters[0].ParameterType == typeof(uint)))
                                {
                                    try
                                    {
                                        // The skill id is passed boxed as an int; a method that
                                        // throws, or returns null, moves the search to the next
                                        // method.
                                        var result = method.Invoke(skillTable, new object[] { skillId });
                                        if (result != null)
                                        {
                                            // Found skill data, try to get icon from it
                                            var resultType = result.GetType();
                                            string[] iconProps = { "IconID", "Icon", "IconId", "GraphicID", "uiGraphic" };
                                            
                                            foreach (var prop in iconProps)
                                            {
                                                var iconProp = resultType.GetProperty(prop, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                                if (iconProp != null)
                                                {
                                                    var iconValue = iconProp.GetValue(result, null);
                                                    if (iconValue is int iconInt && iconInt > 0)
                                                    {
                                                        // Raw icon value; GetSkillIconId adds the offset to
                                                        // it.
                                                        return iconInt;
                                                    }
                                                    if (iconValue is uint iconUint && iconUint > 0)
                                                    {
                                                        return (int)iconUint;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        // Continue trying other methods
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Continue to other fallback methods
                    }
                }
                
                return 0; // No real icon found
            }
            catch
            {
                return 0; // Fallback
            }
        }

        /// <summary>
        /// Hardcoded skill icons that already include the 0x06000000 offset. The table covers 49 of
        /// the 54 skill ids; the five without an entry (17, 25, 26, 42 and 53) and any id out of
        /// range get the default 0x06002D14. The method returns int? but always returns a value.
        /// </summary>
        private int? GetFallbackSkillIcon(int skillId)
        {
            // Skill icon mappings
            var iconMappings = new Dictionary<int, int>
            {
                // Magic skills
                { 14, 0x06002D14 }, // Arcane Lore
                { 16, 0x060011F9 }, // Mana Conversion
                { 31, 0x06002D14 }, // Creature Enchantment
                { 32, 0x06002D14 }, // Item Enchantment
                { 33, 0x060011F9 }, // Life Magic
                { 34, 0x060011F8 }, // War Magic
                { 43, 0x0600287A }, // Void Magic
                { 54, 0x06002D14 }, // Summoning
                
                // Combat skills
                { 41, 0x060011F8 }, // Two Handed Combat
                { 44, 0x060011F8 }, // Heavy Weapons
                { 45, 0x060028FC }, // Light Weapons
                { 46, 0x060028FD }, // Finesse Weapons
                { 47, 0x060020B5 }, // Missile Weapons
                { 48, 0x0600287A }, // Shield
                { 49, 0x060011F8 }, // Dual Wield
                { 50, 0x060011F8 }, // Recklessness
                { 51, 0x0600287A }, // Sneak Attack
                { 52, 0x060011F8 }, // Dirty Fighting
                
                // Defense skills
                { 6, 0x0600287A }, // Melee Defense
                { 7, 0x0600287A }, // Missile Defense
                { 15, 0x0600287A }, // Magic Defense
                
                // Utility skills
                { 19, 0x060020B5 }, // Assess Person
                { 20, 0x060020B5 }, // Deception
                { 21, 0x060011F9 }, // Healing
                { 22, 0x060028FC }, // Jump
                { 23, 0x060020B5 }, // Lockpick
                { 24, 0x060028FC }, // Run
                { 27, 0x060020B5 }, // Assess Creature
                { 35, 0x060020B5 }, // Leadership
                { 36, 0x060020B5 }, // Loyalty
                
                // Crafting skills
                { 18, 0x0600287A }, // Item Tinkering
                { 28, 0x0600287A }, // Weapon Tinkering
                { 29, 0x0600287A }, // Armor Tinkering
                { 30, 0x0600287A }, // Magic Item Tinkering
                { 37, 0x0600287A }, // Fletching
                { 38, 0x0600287A }, // Alchemy
                { 39, 0x0600287A }, // Cooking
                { 40, 0x0600287A }, // Salvaging
                
                // Older weapon skills
                { 1, 0x060011F8 }, // Axe
                { 2, 0x060028FC }, // Bow
                { 3, 0x060028FC }, // Crossbow
                { 4, 0x060011F8 }, // Dagger
                { 5, 0x060011F8 }, // Mace
                { 8, 0x060028FC }, // Sling
                { 9, 0x060011F8 }, // Spear
                { 10, 0x060011F8 }, // Staff
                { 11, 0x060011F8 }, // Sword
                { 12, 0x060028FC }, // Thrown Weapons
                { 13, 0x060011F8 }  // Unarmed Combat
            };

            // A lookup that does not throw; a missing id falls through to the default.
            if (iconMappings.ContainsKey(skillId))
            {
                return iconMappings[skillId];
            }

            // Default fallback icon
            return 0x06002D14;
        }

        /// <summary>
        /// Chooses one of two fixed icons based only on whether the slot holds a level: anything
        /// other than "N/A" gets 0x060011F9, and "N/A" gets 0x060011F8.
        /// </summary>
        private int ComputeCantripIcon(CantripInfo cantrip)
        {
            try
            {
                // The comparison is exact and case-sensitive, so only the literal "N/A" counts as
                // inactive.
                return cantrip.Value != "N/A"
                    ? 0x060011F9  // cantrip present
                    : 0x060011F8; // inactive icon
            }
            catch
            {
                return 0x060011F8;
            }
        }

        /// <summary>
        /// Turns an active cantrip spell into a slot update by name. "Epic Strength" splits into
        /// level "Epic" and part "Strength". The part is offered to the protection-aura, attribute
        /// and skill matchers in that order, and the first matcher that recognises it ends the
        /// search. A name without one of the five prefixes followed by a space changes nothing.
        /// </summary>
        private void DetectCantrip(int spellId)
        {
            try
            {
                // Get spell name from the spell database
                string spellName = GetSpellName(spellId);
                // Unknown spells give an empty name through GetSpellName and are ignored.
                if (string.IsNullOrEmpty(spellName))
                    return;

                // Check for cantrip prefixes
                var cantripPrefixes = new Dictionary<string, (string level, Color color)>
                {
                    { "Minor", ("Minor", Color.White) },
                    { "Moderate", ("Moderate", Color.Green) },
                    { "Major", ("Major", Color.Blue) },
                    { "Epic", ("Epic", Color.Purple) },
                    { "Legendary", ("Legendary", Color.Orange) }
                };

                foreach (var prefix in cantripPrefixes)
                {
                    // The trailing space is required, so "Minor" only matches "Minor X" and not a
                    // word that merely begins with those letters.
                    if (spellName.StartsWith(prefix.Key + " "))
                    {
                        // Takes everything after the prefix and its space; e.g. "Legendary Storm
                        // Ward" gives "Storm Ward".
                        var skillPart = spellName.Substring(prefix.Key.Length + 1);
                        
                        // Spell icon, with a default when it can't be resolved
                        int spellIconId = GetRealSpellIcon(spellId);
                        // GetRealSpellIcon returns 0 on a miss, so the default icon is substituted
                        // before the value is stored on the slot.
                        if (spellIconId == 0) spellIconId = 0x06002D14;
                        
                        // Check against known cantrips in our categories
                        if (MatchProtectionAura(skillPart, prefix.Value.level, prefix.Value.color, spellIconId) ||
                            MatchAttribute(skillPart, prefix.Value.level, prefix.Value.color, spellIconId) ||
                            MatchSkill(skillPart, prefix.Value.level, prefix.Value.color, spellIconId))
                        {
                            // A spell name starts with only one of these prefixes, so after a
                            // match no other prefix needs checking.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"Error detecting cantrip for spell {spellId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps many wording variants of a protection cantrip onto the eight canonical ward slots;
        /// e.g. "Lightning Protection", "Lightning" and "Storm" all go to "Storm Ward". Matching is
        /// exact and case-insensitive, so "Armor Tinkering Expertise" does not match "Armor". It
        /// returns true whenever the name matches, even if the level is not raised, which stops
        /// DetectCantrip from trying the attribute and skill matchers.
        /// </summary>
        private bool MatchProtectionAura(string skillPart, string level, Color color, int spellIconId)
        {
            var auraMapping = new Dictionary<string, string>
            {
                { "Armor", "Armor" },
                { "Bludgeoning Ward", "Bludgeoning Ward" },
                { "Piercing Ward", "Piercing Ward" },
                { "Slashing Ward", "Slashing Ward" },
                { "Flame Ward", "Flame Ward" },
                { "Frost Ward", "Frost Ward" },
                { "Cold Ward", "Frost Ward" },  // Cold Ward maps to Frost Ward
                { "Acid Ward", "Acid Ward" },
                { "Storm Ward", "Storm Ward" },
                { "Lightning Ward", "Storm Ward" },  // Lightning Ward maps to Storm Ward
                { "Bludgeoning Protection", "Bludgeoning Ward" },
                { "Piercing Protection", "Piercing Ward" },
                { "Slashing Protection", "Slashing Ward" },
                { "Fire Protection", "Flame Ward" },
                { "Cold Protection", "Frost Ward" },
                { "Acid Protection", "Acid Ward" },
                { "Lightning Protection", "Storm Ward" },
                { "Bludgeoning", "Bludgeoning Ward" },
                { "Piercing", "Piercing Ward" },
                { "Slashing", "Slashing Ward" },
                { "Fire", "Flame Ward" },
                { "Flame", "Flame Ward" },
                { "Cold", "Frost Ward" },
                { "Frost", "Frost Ward" },
                { "Acid", "Acid Ward" },
                { "Lightning", "Storm Ward" },
                { "Storm", "Storm Ward" }
            };

            foreach (var mapping in auraMapping)
            {
                // Case-insensitive equality against the whole part, not a substring test.
                if (skillPart.Equals(mapping.Key, StringComparison.OrdinalIgnoreCase))
                {
                    // Recreates the slot if it is missing, so the update below cannot throw
                    // KeyNotFoundException.
                    if (!Cantrips["Protection Auras"].ContainsKey(mapping.Value))
                    {
                        Cantrips["Protection Auras"][mapping.Value] = new CantripInfo 
                        { 
                            Name = mapping.Value, 
                            Value = "N/A", 
                            Color = Color.White 
                        };
                    }

                    var existingCantrip = Cantrips["Protection Auras"][mapping.Value];
                    
                    // Only update if no existing cantrip or new one is higher level
                    if (existingCantrip.Value == "N/A" || 
                        IsHigherCantripLevel(level, existingCantrip.Value))
                    {
                        // Keeps the highest level seen in this refresh. For example, Major (3)
                        // followed by Epic (4) leaves Epic, while Epic followed by Major stays
                        // Epic.
                        existingCantrip.Value = level;
                        existingCantrip.Color = color;
                        existingCantrip.SpellIconId = spellIconId;
                    }

                    // Returns true even when the existing level was higher, because the name was
                    // still recognised.
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Records an attribute cantrip in the Attributes slots, creating the slot on first sight.
        /// It tries an exact case-insensitive match first, then a substring match. "Self" is filed
        /// under "Willpower", so "Major Self" sets Attributes["Willpower"] to "Major".
        /// DetectCantrip calls this before MatchSkill, so any part that merely contains one of
        /// these words is claimed as an attribute.
        /// </summary>
        private bool MatchAttribute(string skillPart, string level, Color color, int spellIconId)
        {
            var attributeMapping = new Dictionary<string, string>
            {
                { "Strength", "Strength" },
                { "Endurance", "Endurance" },
                { "Coordination", "Coordination" },
                { "Quickness", "Quickness" },
                { "Focus", "Focus" },
                { "Self", "Willpower" },  // Spell names use "Self" instead of "Willpower"
                { "Willpower", "Willpower" }
            };

            // Surrounding whitespace is trimmed here only; the other matchers compare the part as
            // given.
            string skillPartTrimmed = skillPart.Trim();
            
            // Try exact match first
            foreach (var mapping in attributeMapping)
            {
                // The exact pass runs over every mapping before any substring match is tried, so
                // an exact name cannot be taken by an earlier partial one.
                if (skillPartTrimmed.Equals(mapping.Key, StringComparison.OrdinalIgnoreCase))
                {
                    if (!Cantrips["Attributes"].ContainsKey(mapping.Value))
                    {
                        Cantrips["Attributes"][mapping.Value] = new CantripInfo 
                        { 
                            Name = mapping.Value, 
                            Value = "N/A", 
                            Color = Color.White 
                        };
                    }

                    var existingCantrip = Cantrips["Attributes"][mapping.Value];
                    
                    // Only update if no existing cantrip or new one is higher level
                    if (existingCantrip.Value == "N/A" || 
                        IsHigherCantripLevel(level, existingCantrip.Value))
                    {
                        existingCantrip.Value = level;
                        existingCantrip.Color = color;
                        existingCantrip.SpellIconId = spellIconId;
                    }

                    return true;
                }
            }
            
            // Try partial matching for specific attributes
            foreach (var mapping in attributeMapping)
            {
                // Substring fallback: the first mapping whose key appears anywhere in the part
                // wins, in the order the table lists them.
                if (skillPartTrimmed.IndexOf(mapping.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (!Cantrips["Attributes"].ContainsKey(mapping.Value))
                    {
                        Cantrips["Attributes"][mapping.Value] = new CantripInfo 
                        { 
                            Name = mapping.Value, 
                            Value = "N/A", 
                            Color = Color.White 
                        };
                    }

                    var existingCantrip = Cantrips["Attributes"][mapping.Value];
                    
                    // Only update if no existing cantrip or new one is higher level
                    if (existingCantrip.Value == "N/A" || 
                        IsHigherCantripLevel(level, existingCantrip.Value))
                    {
                        existingCantrip.Value = level;
                        existingCantrip.Color = color;
                        existingCantrip.SpellIconId = spellIconId;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Records a skill cantrip, but only in a slot that PopulateCharacterSkills created for a
        /// trained or specialized skill. Cantrips for untrained skills, or names not in this table,
        /// return false and are dropped. The table's targets must equal the slot keys exactly; e.g.
        /// "Impregnability" goes to "Impgrenability", the key used for skill 7 via
        /// SkillCantripReplacements.
        /// </summary>
        private bool MatchSkill(string skillPart, string level, Color color, int spellIconId)
        {
            var skillMapping = new Dictionary<string, string>
            {
                // Defense skills
                { "Magic Resistance", "MagicResistance" },
                { "Invulnerability", "Invulnerability" },
                { "Impregnability", "Impgrenability" },
                
                // Weapon skills
                { "Heavy Weapon Aptitude", "HeavyWeapon" },
                { "Light Weapon Aptitude", "LightWeapon" },
                { "Finesse Weapon Aptitude", "FinesseWeapon" },
                { "Missile Weapon Aptitude", "MissileWeapon" },
                
                // Utility skills
                { "Alchemical Prowess", "Alchemy" },
                { "Arcane Prowess", "Arcane Lore" },
                { "Armor Tinkering Expertise", "Armor Tinkering" },
                { "Assess Creature", "Assess Creature" },
                { "Assess Person", "Assess Person" },
                { "Cooking Prowess", "Cooking" },
                { "Deception Prowess", "Deception" },
                { "Fletching Prowess", "Fletching" },
                { "Healing Prowess", "Healing" },
                { "Item Tinkering Expertise", "Item Tinkering" },
                { "Leadership", "Leadership" },
                { "Lockpick Prowess", "Lockpick" },
                { "Fealty", "Loyalty" },  // Spell names use "Fealty" instead of "Loyalty"
                { "Magic Item Tinkering Expertise", "Magic Item Tinkering" },
                { "Mana Conversion Prowess", "Mana Conversion" },
                { "Jumping Prowess", "Jump" },
                { "Salvaging Aptitude", "Salvaging" },
                { "Weapon Tinkering Expertise", "Weapon Tinkering" },
                
                // Magic skills
                { "War Magic Aptitude", "War Magic" },
                { "Life Magic Aptitude", "Life Magic" },
                { "Creature Enchantment Aptitude", "Creature Enchantment" },
                { "Item Enchantment Aptitude", "Item Enchantment" },
                { "Void Magic Aptitude", "Void Magic" },
                { "Summoning Prowess", "Summoning" },
                
                // Combat skills
                { "Two Handed Combat Aptitude", "Two Handed Combat" },
                { "Dual Wield Aptitude", "Dual Wield" },
                { "Shield Aptitude", "Shield" },
                { "Sneak Attack Prowess", "Sneak Attack" },
                { "Dirty Fighting Prowess", "Dirty Fighting" },
                { "Recklessness", "Recklessness" }
            };

            foreach (var mapping in skillMapping)
            {
                // Exact, case-insensitive match on the whole part after the level prefix.
                if (skillPart.Equals(mapping.Key, StringComparison.OrdinalIgnoreCase))
                {
                    // Check if this skill exists in either Specialized or Trained skills lists
                    string skillCategory = null;
                    
                    // Check Specialized Skills first
                    if (Cantrips["Specialized Skills"].ContainsKey(mapping.Value))
                    {
                        // A skill present in both categories would be updated only in Specialized
                        // Skills, because it is checked first.
                        skillCategory = "Specialized Skills";
                    }
                    // Then check Trained Skills
                    else if (Cantrips["Trained Skills"].ContainsKey(mapping.Value))
                    {
                        skillCategory = "Trained Skills";
                    }
                    
                    // When the skill has no slot, the loop continues; no other key can equal the
                    // same part, so the method ends up returning false.
                    if (skillCategory != null)
                    {
                        var existingCantrip = Cantrips[skillCategory][mapping.Value];
                        
                        // Only update if no existing cantrip or new one is higher level
                        if (existingCantrip.Value == "N/A" || 
                            IsHigherCantripLevel(level, existingCantrip.Value))
                        {
                            existingCantrip.Value = level;
                            existingCantrip.Color = color;
                            existingCantrip.SpellIconId = spellIconId;
                            // Clears IconId for skill slots on every update. The protection-aura
                            // and attribute matchers leave it untouched.
                            existingCantrip.IconId = null; // Will load skill icon dynamically
                        }

                        // Returns true even when the existing slot already had an equal or higher
                        // level.
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the spell's name, or "" when the spell is unknown or the lookup throws, which
        /// DetectCantrip treats as "ignore".
        /// </summary>
        private string GetSpellName(int spellId)
        {
            try
            {
                var spell = SpellManager.GetSpell(spellId);
                if (spell != null)
                {
                    return spell.Name;
                }
                // The empty string, rather than null, is what DetectCantrip's IsNullOrEmpty check
                // catches.
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Feeds a fixed list of cantrip names through the same matchers used for real
        /// enchantments. The matchers write into the live Cantrips slots, so running it changes
        /// what the tracker shows until the next RefreshCantrips resets them. Skill names only take
        /// effect if the character has that skill trained or specialized.
        /// </summary>
        private void TestCantripDetection()
        {
            try
            {
                // Test a few common cantrip spells for debugging
                var testSpells = new[]
                {
                    "Major Strength", "Epic Coordination", "Legendary Focus", "Major Willpower",
                    "Major Invulnerability", "Major Impregnability", "Major Alchemical Prowess",
                    "Major Arcane Prowess", "Epic Life Magic Aptitude", "Major Fealty",
                    "Major Armor", "Epic Flame Ward", "Legendary Storm Ward"
                };

                // Each name is processed independently, and a failure inside one is reported by
                // TestDetectCantripByName and does not stop the others.
                foreach (var spellName in testSpells)
                {
                    TestDetectCantripByName(spellName);
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"Error in test cantrip detection: {ex.Message}");
            }
        }

        /// <summary>
        /// Does the same prefix split and matcher chain as DetectCantrip, but starts from a spell
        /// name instead of an id and always stores the default icon 0x06002D14.
        /// </summary>
        private void TestDetectCantripByName(string spellName)
        {
            try
            {
                // Check for cantrip prefixes
                var cantripPrefixes = new Dictionary<string, (string level, Color color)>
                {
                    { "Minor", ("Minor", Color.White) },
                    { "Moderate", ("Moderate", Color.Green) },
                    { "Major", ("Major", Color.Blue) },
                    { "Epic", ("Epic", Color.Purple) },
                    { "Legendary", ("Legendary", Color.Orange) }
                };

                foreach (var prefix in cantripPrefixes)
                {
                    if (spellName.StartsWith(prefix.Key + " "))
                    {
                        var skillPart = spellName.Substring(prefix.Key.Length + 1);
                        
                        // Check against known cantrips in our categories (using the default icon for testing)
                        int fakeSpellIconId = 0x06002D14; // Default icon for testing
                        // Same order as DetectCantrip: protection auras, then attributes, then
                        // skills.
                        if (MatchProtectionAura(skillPart, prefix.Value.level, prefix.Value.color, fakeSpellIconId) ||
                            MatchAttribute(skillPart, prefix.Value.level, prefix.Value.color, fakeSpellIconId) ||
                            MatchSkill(skillPart, prefix.Value.level, prefix.Value.color, fakeSpellIconId))
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"Error testing cantrip detection: {ex.Message}");
            }
        }

        /// <summary>
        /// Ranks the five level names from Minor (1) to Legendary (5) and returns true only when
        /// the new level is strictly higher; e.g. Epic over Major is true, and Major over Major is
        /// false. Any name outside the table, including "N/A", gives false, which is why callers
        /// test for "N/A" first.
        /// </summary>
        private bool IsHigherCantripLevel(string newLevel, string currentLevel)
        {
            var levelPriority = new Dictionary<string, int>
            {
                { "Minor", 1 },
                { "Moderate", 2 },
                { "Major", 3 },
                { "Epic", 4 },
                { "Legendary", 5 }
            };

            // Unknown names on either side give false rather than throwing.
            if (!levelPriority.ContainsKey(newLevel) || !levelPriority.ContainsKey(currentLevel))
                return false;

            return levelPriority[newLevel] > levelPriority[currentLevel];
        }
        
        #endregion

        #region Weapon Tracking

        /// <summary>
        /// Assigned in the constructor and replaced with a new dictionary on every RefreshWeapons
        /// call. A reference taken before a refresh keeps pointing at the old lists, which no
        /// longer get updated.
        /// </summary>
        public Dictionary<string, List<TrackedWeaponInfo>> WeaponCategories { get; private set; }

        /// <summary>
        /// One tracked weapon. Status goes from "Unknown" to "Acquired" or "Not Acquired", and
        /// matching against inventory is done by Name, not by ItemId.
        /// </summary>
        public class TrackedWeaponInfo
        {
            public string Name { get; set; }
            public string Category { get; set; }
            public string WeaponType { get; set; }
            public string Status { get; set; }
            /// <summary>
            /// Mirrors Status; true only when an inventory item name contains Name.
            /// </summary>
            public bool IsAcquired { get; set; }
            /// <summary>
            /// Stored with each weapon, but acquisition checks here do not read it.
            /// </summary>
            public int ItemId { get; set; }
            public int IconId { get; set; }
        }

        /// <summary>
        /// Rebuilds the weapon catalogue and then checks the inventory. Because the catalogue is
        /// rebuilt first, weapons that have left the inventory go back to "Not Acquired" rather
        /// than keeping an old result.
        /// </summary>
        public void RefreshWeapons()
        {
            try
            {
                // Without a character, neither the rebuild nor the inventory check runs.
                if (CoreManager.Current?.CharacterFilter?.Name == null) return;

                // Initialize weapon data with simple structures
                InitializeNewWeaponData();
                
                // Check inventory for weapons
                CheckAcquiredWeapons();
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"Error refreshing weapons: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds four categories of six weapons each, all with Status "Unknown" and IconId 0 until
        /// CheckAcquiredWeapons runs.
        /// </summary>
        private void InitializeNewWeaponData()
        {
            WeaponCategories = new Dictionary<string, List<TrackedWeaponInfo>>
            {
                ["Legendary Weapons"] = new List<TrackedWeaponInfo>
                {
                    new TrackedWeaponInfo { Name = "Bow of the Quiddity", Category = "Legendary Weapons", WeaponType = "Bow", ItemId = 23044, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Sword of the Quiddity", Category = "Legendary Weapons", WeaponType = "Sword", ItemId = 23039, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Mace of the Quiddity", Category = "Legendary Weapons", WeaponType = "Mace", ItemId = 23040, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Atlatl of the Quiddity", Category = "Legendary Weapons", WeaponType = "Atlatl", ItemId = 23043, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Staff of the Quiddity", Category = "Legendary Weapons", WeaponType = "Staff", ItemId = 23041, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Dagger of the Quiddity", Category = "Legendary Weapons", WeaponType = "Dagger", ItemId = 23042, Status = "Unknown", IconId = 0 }
                },
                ["Slayer Weapons"] = new List<TrackedWeaponInfo>
                {
                    new TrackedWeaponInfo { Name = "Shadowfire Isparian Bow", Category = "Slayer Weapons", WeaponType = "Bow", ItemId = 20636, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Shadowfire Isparian Sword", Category = "Slayer Weapons", WeaponType = "Sword", ItemId = 20631, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Shadowfire Isparian Staff", Category = "Slayer Weapons", WeaponType = "Staff", ItemId = 20633, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Shadowfire Isparian Dagger", Category = "Slayer Weapons", WeaponType = "Dagger", ItemId = 20634, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Shadowfire Isparian Axe", Category = "Slayer Weapons", WeaponType = "Axe", ItemId = 20635, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Shadowfire Isparian Mace", Category = "Slayer Weapons", WeaponType = "Mace", ItemId = 20632, Status = "Unknown", IconId = 0 }
                },
                ["Society Weapons"] = new List<TrackedWeaponInfo>
                {
                    new TrackedWeaponInfo { Name = "Radiant Blood Sword", Category = "Society Weapons", WeaponType = "Sword", ItemId = 32834, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Celestial Hand Sword", Category = "Society Weapons", WeaponType = "Sword", ItemId = 32835, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Eldritch Web Sword", Category = "Society Weapons", WeaponType = "Sword", ItemId = 32836, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Radiant Blood Bow", Category = "Society Weapons", WeaponType = "Bow", ItemId = 32837, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Celestial Hand Bow", Category = "Society Weapons", WeaponType = "Bow", ItemId = 32838, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Eldritch Web Bow", Category = "Society Weapons", WeaponType = "Bow", ItemId = 32839, Status = "Unknown", IconId = 0 }
                },
                ["Atlan Weapons"] = new List<TrackedWeaponInfo>
                {
                    new TrackedWeaponInfo { Name = "Atlan Sword", Category = "Atlan Weapons", WeaponType = "Sword", ItemId = 11648, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Atlan Axe", Category = "Atlan Weapons", WeaponType = "Axe", ItemId = 11649, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Atlan Mace", Category = "Atlan Weapons", WeaponType = "Mace", ItemId = 11650, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Atlan Spear", Category = "Atlan Weapons", WeaponType = "Spear", ItemId = 11651, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Atlan Staff", Category = "Atlan Weapons", WeaponType = "Staff", ItemId = 11652, Status = "Unknown", IconId = 0 },
                    new TrackedWeaponInfo { Name = "Atlan Dagger", Category = "Atlan Weapons", WeaponType = "Dagger", ItemId = 11653, Status = "Unknown", IconId = 0 }
                }
            };
        }

        /// <summary>
        /// Takes one inventory snapshot and then, for each tracked weapon, looks for the first item
        /// whose name contains the weapon's name. A hit sets "Acquired" and uses the item's icon
        /// plus 0x06000000; a miss sets "Not Acquired" with the default icon. If an exception
        /// occurs partway through, weapons already processed keep their new values and the rest
        /// stay "Unknown".
        /// </summary>
        private void CheckAcquiredWeapons()
        {
            try
            {
                // ToList materialises the inventory once, so every weapon is compared against the
                // same snapshot.
                var allItems = CoreManager.Current.WorldFilter.GetInventory().Cast<WorldObject>().ToList();
                
                foreach (var category in WeaponCategories)
                {
                    foreach (var weapon in category.Value)
                    {
                        // Ordinal, case-sensitive substring test. Any item whose name contains the
                        // weapon's name counts, and the first such item supplies the icon.
                        var foundItem = allItems.FirstOrDefault(item => 
                            item.Name.Contains(weapon.Name));
                        
                        if (foundItem != null)
                        {
                            weapon.IsAcquired = true;
                            weapon.Status = "Acquired";
                            // The item's own icon value gets the 0x06000000 offset added; e.g. an
                            // icon of 0x1234 becomes 0x06001234.
                            weapon.IconId = foundItem.Icon + 0x06000000; // Proper icon with base graphics offset
                        }
                        else
                        {
                            weapon.IsAcquired = false;
                            weapon.Status = "Not Acquired";
                            // Weapons that were not found all get the same default icon.
                            weapon.IconId = 0x06002D14; // Fallback icon
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginCore.WriteToChat($"Error checking acquired weapons: {ex.Message}");
            }
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
        }

        #endregion
    }
}
