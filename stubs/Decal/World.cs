// Stand-in for the game world behind the Decal host: the character, world objects by id,
// quests and data tables, filled from a JSON world file by a host or a test, and the game's
// own reactions (login, death, objects appearing, keys, chests, moving items).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Decal.Adapter.Wrappers;
using Decal.Filters;
using Newtonsoft.Json.Linq;

namespace Decal.Adapter
{
    public class World
    {
        private readonly CoreManager _core;
        internal World(CoreManager core) { _core = core; }

        internal readonly Dictionary<int, WorldObject> Objects = new Dictionary<int, WorldObject>();
        internal readonly Dictionary<int, List<JObject>> ChestContents = new Dictionary<int, List<JObject>>();
        internal readonly Dictionary<int, string> ChestKeys = new Dictionary<int, string>();
        internal readonly Dictionary<string, int> Vitals = new Dictionary<string, int>();
        internal readonly Dictionary<string, int> VitalBases = new Dictionary<string, int>();
        internal readonly Dictionary<string, int> Attributes = new Dictionary<string, int>();
        internal readonly Dictionary<string, (int Value, TrainingType Training)> Skills = new Dictionary<string, (int, TrainingType)>();
        internal readonly Dictionary<int, int> CharProperties = new Dictionary<int, int>();
        internal readonly List<(int SpellId, int TimeRemaining)> Enchantments = new List<(int, int)>();
        internal readonly HashSet<int> KnownSpells = new HashSet<int>();
        internal readonly List<string> Quests = new List<string>();

        internal string CharacterName;
        internal int CharacterId;
        internal int LoginStatus;
        internal int Level;
        internal string Race, Gender;
        internal DateTime Birth;
        internal long TotalXP, UnassignedXP;
        internal int SkillPoints, Burden, BurdenUnits, Vitae;
        internal double Heading;
        internal int Selection;
        internal int OpenedContainer;

        private FileService Files => (FileService)_core.FileService;

        /// <summary>Fills the world from a JSON world file's text (see examples/world.json).</summary>
        public void Load(string json)
        {
            var root = JObject.Parse(json);
            var c = (JObject)root["character"];
            CharacterName = (string)c["name"];
            CharacterId = Int(c["id"]);
            Level = (int?)c["level"] ?? 1;
            Race = (string)c["race"] ?? "";
            Gender = (string)c["gender"] ?? "";
            Birth = (DateTime?)c["birth"] ?? new DateTime(2020, 1, 1);
            TotalXP = (long?)c["totalXp"] ?? 0;
            UnassignedXP = (long?)c["unassignedXp"] ?? 0;
            SkillPoints = (int?)c["skillPoints"] ?? 0;
            Burden = (int?)c["burden"] ?? 0;
            BurdenUnits = (int?)c["burdenUnits"] ?? 0;
            Vitae = (int?)c["vitae"] ?? 0;
            Heading = (double?)c["heading"] ?? 0;
            Fill(Vitals, c["vitals"]);
            Fill(VitalBases, c["vitalBases"]);
            Fill(Attributes, c["attributes"]);
            foreach (var p in Props(c["skills"]))
                Skills[p.Name] = ((int)p.Value[0], (TrainingType)Enum.Parse(typeof(TrainingType), (string)p.Value[1]));
            foreach (var p in Props(c["charProperties"])) CharProperties[int.Parse(p.Name)] = (int)p.Value;
            foreach (var e in (JArray)c["enchantments"] ?? new JArray()) Enchantments.Add(((int)e["spell"], (int?)e["time"] ?? -1));
            foreach (var s in (JArray)c["knownSpells"] ?? new JArray()) KnownSpells.Add((int)s);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var q in (JArray)c["quests"] ?? new JArray())
            {
                long solved = (long)q["lastSolved"];
                if (solved <= 0) solved += now; // zero or less: seconds before now
                Quests.Add($"{q["id"]} - {q["solves"]} solves ({solved})\"{q["description"]}\" {q["maxSolves"]} {q["delay"]}");
            }
            var me = (JObject)c.DeepClone();
            me["class"] = "Player";
            Put(me);
            foreach (JObject o in (JArray)root["objects"] ?? new JArray()) Put(o);
            foreach (JObject s in (JArray)root["spells"] ?? new JArray())
                Files.SpellTable.Spells[(int)s["id"]] = new Spell
                {
                    Id = (int)s["id"], Name = (string)s["name"], Family = (int?)s["family"] ?? 0,
                    Difficulty = (int?)s["difficulty"] ?? 0, Duration = (double?)s["duration"] ?? 0,
                    IsDebuff = (bool?)s["debuff"] ?? false, IsOffensive = (bool?)s["offensive"] ?? false,
                    IconId = (int?)s["icon"] ?? 0,
                    School = (Decal.Interop.Core.eMagicSchool)Enum.Parse(typeof(Decal.Interop.Core.eMagicSchool), (string)s["school"] ?? "None"),
                };
            foreach (JObject s in (JArray)root["skillTable"] ?? new JArray())
                Files.SkillTable.Skills.Add(new Skill { Id = (int)s["id"], Name = (string)s["name"] });
            if (root["vtank"] is JObject vt)
            {
                uTank2.VTank.Current.MetaState = (string)vt["metaState"] ?? uTank2.VTank.Current.MetaState;
                foreach (var point in (JArray)vt["route"] ?? new JArray()) uTank2.VTank.Current.Route.Add(point.ToObject<double[]>());
            }
            foreach (var p in Props(root["cells"]))
                Files.Cells[Int(p.Name)] = Hex((string)p.Value);
        }

        /// <summary>The character enters the world: LoginStatus 3, then LoginComplete.</summary>
        public void Login()
        {
            LoginStatus = 3;
            _core.CharacterFilter.OnLoginComplete();
        }

        /// <summary>An object appears (CreateObject).</summary>
        public WorldObject Add(JObject o)
        {
            var wo = Put(o);
            _core.WorldFilter.OnCreate(wo);
            return wo;
        }

        /// <summary>An object's values change (ChangeObject).</summary>
        public void Change(int id, JObject values)
        {
            var wo = Objects[id];
            Apply(wo, values);
            var kind = values["container"] != null ? WorldChangeType.StorageChange
                : values["longs"]?["CurrentMana"] != null ? WorldChangeType.ManaChange : WorldChangeType.SizeChange;
            RaiseChange(wo, kind);
        }

        /// <summary>An object goes (ReleaseObject).</summary>
        public void Remove(int id)
        {
            if (!Objects.TryGetValue(id, out var wo)) return;
            Objects.Remove(id);
            _core.WorldFilter.OnRelease(wo);
        }

        /// <summary>The character dies: the death count (property 43) goes up, then Death.</summary>
        public void Die()
        {
            CharProperties[43] = (CharProperties.TryGetValue(43, out int d) ? d : 0) + 1;
            _core.GameChat("You have died!", 0);
            _core.CharacterFilter.OnDeath("You have died!");
        }

        public void SetEnchantment(int spellId, int timeRemaining)
        {
            Enchantments.Add((spellId, timeRemaining));
            _core.CharacterFilter.OnChangeEnchantments();
        }

        internal void RaiseChange(WorldObject wo, WorldChangeType kind) => _core.WorldFilter.OnChange(wo, kind);

        internal bool IsCarried(WorldObject o)
        {
            if (o.Id == CharacterId) return false;
            if (o.Container == CharacterId) return true;
            return Objects.TryGetValue(o.Container, out var pack) && pack.Container == CharacterId && pack.Id != CharacterId;
        }

        internal void Use(int id)
        {
            if (!Objects.TryGetValue(id, out var wo)) return;
            if (wo.ObjectClass != ObjectClass.Container) return;
            if (wo.Values(BoolValueKey.Locked, false))
            {
                _core.GameChat($"The {wo.Name} is locked!", 0);
                return;
            }
            OpenedContainer = id;
            if (!ChestContents.TryGetValue(id, out var contents)) return;
            ChestContents.Remove(id);
            foreach (var item in contents)
            {
                item["container"] = id;
                Add(item);
            }
        }

        internal void Apply(int useThis, int onThis)
        {
            if (!Objects.TryGetValue(useThis, out var key) || !Objects.TryGetValue(onThis, out var target)) return;
            if (!ChestKeys.TryGetValue(onThis, out string keyName) || !target.Values(BoolValueKey.Locked, false)) return;
            if (!string.Equals(keyName, key.Name, StringComparison.OrdinalIgnoreCase))
            {
                _core.GameChat($"The {key.Name} does not fit the {target.Name}.", 0);
                return;
            }
            target.Bools[(int)BoolValueKey.Locked] = false;
            _core.GameChat($"You unlock the {target.Name}.", 0);
            RaiseChange(target, WorldChangeType.IdentReceived);
        }

        internal void Move(int item, int destination)
        {
            if (!Objects.TryGetValue(item, out var wo)) return;
            wo.Container = destination;
            RaiseChange(wo, WorldChangeType.StorageChange);
        }

        private WorldObject Put(JObject o)
        {
            var wo = new WorldObject { Id = Int(o["id"]) };
            Objects[wo.Id] = wo;
            Apply(wo, o);
            if (o["key"] != null) ChestKeys[wo.Id] = (string)o["key"];
            if (o["contents"] is JArray contents) ChestContents[wo.Id] = contents.Cast<JObject>().ToList();
            return wo;
        }

        private static void Apply(WorldObject wo, JObject o)
        {
            if (o["name"] != null) wo.Name = (string)o["name"];
            if (o["class"] != null) wo.ObjectClass = (ObjectClass)Enum.Parse(typeof(ObjectClass), (string)o["class"]);
            if (o["container"] != null) wo.Container = Int(o["container"]);
            if (o["icon"] != null) wo.Icon = Int(o["icon"]);
            if (o["identified"] != null) wo.HasIdData = (bool)o["identified"];
            if (o["locked"] != null) wo.Bools[(int)BoolValueKey.Locked] = (bool)o["locked"];
            if (o["ns"] != null) wo.NS = (double)o["ns"];
            if (o["ew"] != null) wo.EW = (double)o["ew"];
            if (o["z"] != null) wo.Z = (double)o["z"];
            if (o["x"] != null) wo.X = (double)o["x"];
            if (o["y"] != null) wo.Y = (double)o["y"];
            if (o["landcell"] != null) wo.Landcell = (uint)Int(o["landcell"]);
            foreach (var p in Props(o["longs"])) wo.Longs[Key<LongValueKey>(p.Name)] = (int)p.Value;
            foreach (var p in Props(o["doubles"])) wo.Doubles[Key<DoubleValueKey>(p.Name)] = (double)p.Value;
            foreach (var p in Props(o["strings"])) wo.Strings[Key<StringValueKey>(p.Name)] = (string)p.Value;
            if (o["spells"] is JArray spells) { wo.Spells.Clear(); wo.Spells.AddRange(spells.Select(s => (int)s)); }
            if (o["activeSpells"] is JArray active) { wo.ActiveSpells.Clear(); wo.ActiveSpells.AddRange(active.Select(s => (int)s)); }
        }

        private static int Key<T>(string name) where T : struct =>
            int.TryParse(name, out int n) ? n : (int)(object)(T)Enum.Parse(typeof(T), name);

        private static IEnumerable<JProperty> Props(JToken t) => (t as JObject)?.Properties() ?? Enumerable.Empty<JProperty>();

        private static void Fill(Dictionary<string, int> d, JToken t)
        {
            foreach (var p in Props(t)) d[p.Name] = (int)p.Value;
        }

        /// <summary>A number, or a string in decimal or 0x hex.</summary>
        internal static int Int(JToken t)
        {
            if (t.Type == JTokenType.Integer) return unchecked((int)(long)t);
            return Int((string)t);
        }

        private static int Int(string s) => s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? unchecked((int)uint.Parse(s.Substring(2), NumberStyles.HexNumber))
            : int.Parse(s, CultureInfo.InvariantCulture);

        internal static byte[] Hex(string s)
        {
            s = s.Replace(" ", "");
            var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return b;
        }
    }
}
