// Stand-in for Decal's wrapper types (Decal.Adapter.Wrappers): the game's actions, the
// character, world objects and 3D markers, over the stand-in world in World.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Decal.Interop.Filters;

namespace Decal.Adapter.Wrappers
{
    public enum ObjectClass
    {
        Unknown, MeleeWeapon, Armor, Clothing, Jewelry, Monster, Food, Money, Misc, MissileWeapon,
        Container, Gem, SpellComponent, Key, Portal, TradeNote, ManaStone, Plant, BaseCooking,
        BaseAlchemy, BaseFletching, CraftedCooking, CraftedAlchemy, CraftedFletching, Player, Vendor,
        Door, Corpse, Lifestone, HealingKit, Lockpick, WandStaffOrb, Bundle, Book, Journal, Sign,
        Housing, Npc, Foci, Salvage, Ust, Services, Scroll, Numeric
    }

    /// <summary>
    /// Only these few keys are named in the stub, while Decal's LongValueKey defines many more.
    /// Other numbers can still be passed to Values by casting an int to the enum.
    /// </summary>
    public enum LongValueKey { StackCount = 12, CurrentMana = 107, MaximumMana = 108, EquippedSlots = 10 }
    public enum DoubleValueKey { ManaRateOfChange = 5 }
    public enum StringValueKey { Name = 1 }
    public enum BoolValueKey { Locked = 3 }
    public enum VitalType { MaximumHealth = 1, CurrentHealth = 2, MaximumStamina = 3, CurrentStamina = 4, MaximumMana = 5, CurrentMana = 6 }
    public enum WorldChangeType { SizeChange, StorageChange, IdentReceived, ManaChange }
    public enum D3DShape { HorizontalArrow, VerticalArrow, Ring, Cylinder, Sphere, Cube, TiltedCube }
    public enum TrainingType { Unusable, Untrained, Trained, Specialized }
    public enum CharFilterAttributeType { Strength = 1, Endurance, Quickness, Coordination, Focus, Self }

    public enum CharFilterSkillType
    {
        Axe = 1, Bow, Crossbow, Dagger, Mace, MeleeDefense, MissileDefense, Sling, Spear, Staff, Sword,
        ThrownWeapons, UnarmedCombat, ArcaneLore, MagicDefense, ManaConversion, Spellcraft,
        ItemTinkering, AssessPerson, Deception, Healing, Jump, Lockpick, Run, Awareness, ArmsAndArmorRepair,
        AssessCreature, WeaponTinkering, ArmorTinkering, MagicItemTinkering, CreatureEnchantment,
        ItemEnchantment, LifeMagic, WarMagic, Leadership, Loyalty, Fletching, Alchemy, Cooking,
        Salvaging, TwoHandedCombat, Gearcraft, VoidMagic, HeavyWeapons, LightWeapons, FinesseWeapons,
        MissileWeapons, Shield, DualWield, Recklessness, SneakAttack, DirtyFighting, Challenge, Summoning
    }

    /// <summary>The game's actions (Decal's HooksWrapper); also what PluginHost.Actions is.</summary>
    public class HooksWrapper
    {
        private readonly CoreManager _core;
        internal HooksWrapper(CoreManager core) { _core = core; }

        private World W => _core.World;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddChatText(string text, int color) => _core.WriteChat(text, color);

        /// <summary>
        /// The target argument is ignored in this stub, so every line goes to the same chat output.
        /// In Decal it picks the chat window the text is written to.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddChatText(string text, int color, int target) => _core.WriteChat(text, color);

        /// <summary>A typed line: the plug-ins' CommandLineText handlers first, then the game.</summary>
        public void InvokeChatParser(string text) => _core.Dispatch(text, toGame: true);

        public VitalIndexer Vital => new VitalIndexer(W);
        public double Heading => W.Heading;
        private WorldObject Me => W.Objects.TryGetValue(W.CharacterId, out var me) ? me : null;
        public int Landcell => (int)(Me?.Landcell ?? 0);
        public double LocationX => Me?.X ?? 0;
        public double LocationY => Me?.Y ?? 0;
        public double LocationZ => Me?.Z ?? 0;
        public int CurrentSelection { get => W.Selection; set => W.Selection = value; }
        public int OpenedContainer => W.OpenedContainer;
        public bool IsValidObject(int id) => W.Objects.ContainsKey(id);

        /// <summary>
        /// Decal sends an identify request to the server and raises ChangeObject later, when the
        /// reply arrives. This stub instead marks the object identified and raises IdentReceived at
        /// once, inside the call. Unknown objects, and objects already identified, raise nothing.
        /// </summary>
        public void RequestId(int id)
        {
            if (!W.Objects.TryGetValue(id, out var wo) || wo.HasIdData) return;
            wo.HasIdData = true;
            W.RaiseChange(wo, WorldChangeType.IdentReceived);
        }

        /// <summary>Uses an object: opening an unlocked container shows its contents.</summary>
        public void UseItem(int id, int useState) => W.Use(id);

        /// <summary>Uses one object on another: a key on a chest unlocks it when it fits.</summary>
        public void ApplyItem(int useThis, int onThis) => W.Apply(useThis, onThis);

        /// <summary>
        /// Only the container changes here: slot and stack are ignored. The StorageChange event is
        /// raised at once, inside the call, rather than after the server has moved the item as in
        /// Decal.
        /// </summary>
        public void MoveItem(int item, int destination, int slot, bool stack) => W.Move(item, destination);
    }

    public class VitalIndexer
    {
        private readonly World _w;
        internal VitalIndexer(World w) { _w = w; }
        public int this[VitalType t] => _w.Vitals.TryGetValue(t.ToString(), out int v) ? v : 0;
    }

    public class CoordsObject
    {
        public CoordsObject(double ns, double ew) { NorthSouth = ns; EastWest = ew; }
        public double NorthSouth { get; }
        public double EastWest { get; }
    }

    public class Vector3Object
    {
        public Vector3Object(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class WorldObject
    {
        internal readonly Dictionary<int, int> Longs = new Dictionary<int, int>();
        internal readonly Dictionary<int, double> Doubles = new Dictionary<int, double>();
        internal readonly Dictionary<int, string> Strings = new Dictionary<int, string>();
        internal readonly Dictionary<int, bool> Bools = new Dictionary<int, bool>();
        internal readonly List<int> Spells = new List<int>();
        internal readonly List<int> ActiveSpells = new List<int>();
        internal double? NS, EW, Z;
        internal double X, Y;
        internal uint Landcell;

        public int Id { get; internal set; }
        public string Name { get; internal set; }
        public ObjectClass ObjectClass { get; internal set; }
        public int Container { get; internal set; }
        public int Icon { get; internal set; }
        public bool HasIdData { get; internal set; }

        public int Values(LongValueKey key) => Values(key, 0);
        public int Values(LongValueKey key, int defaultValue) => Longs.TryGetValue((int)key, out int v) ? v : defaultValue;
        public double Values(DoubleValueKey key, double defaultValue) => Doubles.TryGetValue((int)key, out double v) ? v : defaultValue;
        public string Values(StringValueKey key, string defaultValue) => Strings.TryGetValue((int)key, out string v) ? v : defaultValue;
        public bool Values(BoolValueKey key, bool defaultValue) => Bools.TryGetValue((int)key, out bool v) ? v : defaultValue;
        public bool Exists(LongValueKey key) => Longs.ContainsKey((int)key);

        public IEnumerable<int> LongKeys => Longs.Keys;
        public IEnumerable<int> DoubleKeys => Doubles.Keys;
        public IEnumerable<int> StringKeys => Strings.Keys;
        public IEnumerable<int> BoolKeys => Bools.Keys;

        public int SpellCount => Spells.Count;
        public int Spell(int index) => Spells[index];
        public int ActiveSpellCount => ActiveSpells.Count;
        public int ActiveSpell(int index) => ActiveSpells[index];

        public CoordsObject Coordinates() => NS.HasValue && EW.HasValue ? new CoordsObject(NS.Value, EW.Value) : null;
        public Vector3Object RawCoordinates() => Z.HasValue ? new Vector3Object(X, Y, Z.Value) : null;
    }

    public class WorldObjectCollection : IEnumerable<WorldObject>, IDisposable
    {
        private readonly List<WorldObject> _items;
        internal WorldObjectCollection(IEnumerable<WorldObject> items) { _items = items.ToList(); }
        public int Count => _items.Count;
        public IEnumerator<WorldObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class CreateObjectEventArgs : EventArgs
    {
        public CreateObjectEventArgs(WorldObject wo) { New = wo; }
        public WorldObject New { get; }
    }

    public class ReleaseObjectEventArgs : EventArgs
    {
        public ReleaseObjectEventArgs(WorldObject wo) { Released = wo; }
        public WorldObject Released { get; }
    }

    public class ChangeObjectEventArgs : EventArgs
    {
        public ChangeObjectEventArgs(WorldObject wo, WorldChangeType change) { Changed = wo; Change = change; }
        public WorldObject Changed { get; }
        public WorldChangeType Change { get; }
    }

    public class DeathEventArgs : EventArgs
    {
        public DeathEventArgs(string text) { Text = text; }
        public string Text { get; }
    }

    public class ChangeEnchantmentsEventArgs : EventArgs { }

    public class WorldFilter
    {
        private readonly World _w;
        internal WorldFilter(World w) { _w = w; }

        public WorldObject this[int id] => _w.Objects.TryGetValue(id, out var wo) ? wo : null;

        /// <summary>Everything the character carries: its main pack, its side packs and their contents.</summary>
        public WorldObjectCollection GetInventory() => new WorldObjectCollection(_w.Objects.Values.Where(_w.IsCarried));
        public WorldObjectCollection GetByContainer(int containerId) => new WorldObjectCollection(_w.Objects.Values.Where(o => o.Container == containerId));
        public WorldObjectCollection GetLandscape() => new WorldObjectCollection(_w.Objects.Values.Where(o => o.Container == 0));

        public event EventHandler<CreateObjectEventArgs> CreateObject;
        public event EventHandler<ReleaseObjectEventArgs> ReleaseObject;
        public event EventHandler<ChangeObjectEventArgs> ChangeObject;

        internal void OnCreate(WorldObject wo) => CreateObject?.Invoke(this, new CreateObjectEventArgs(wo));
        internal void OnRelease(WorldObject wo) => ReleaseObject?.Invoke(this, new ReleaseObjectEventArgs(wo));
        internal void OnChange(WorldObject wo, WorldChangeType c) => ChangeObject?.Invoke(this, new ChangeObjectEventArgs(wo, c));
    }

    public class AttributeInfoWrapper
    {
        public string Name { get; internal set; }
        public int Base { get; internal set; }
        public int Creation { get; internal set; }
    }

    public class SkillInfoWrapper
    {
        public string Name { get; internal set; }
        public int Base { get; internal set; }
        public TrainingType Training { get; internal set; }
    }

    public class CharacterFilter
    {
        private readonly World _w;
        internal CharacterFilter(World w) { _w = w; Underlying = new CharacterStats(w); }

        public string Name => _w.CharacterName;
        public int Id => _w.CharacterId;
        public int LoginStatus => _w.LoginStatus;
        public int Level => _w.Level;
        public string Race => _w.Race;
        public string Gender => _w.Gender;
        public DateTime Birth => _w.Birth;
        public long TotalXP => _w.TotalXP;
        public long UnassignedXP => _w.UnassignedXP;
        public int SkillPoints => _w.SkillPoints;
        public int Deaths => GetCharProperty(43);
        public int Burden => _w.Burden;
        public int BurdenUnits => _w.BurdenUnits;
        public int Vitae => _w.Vitae;

        public CharacterStats Underlying { get; }

        public int GetCharProperty(int key) => _w.CharProperties.TryGetValue(key, out int v) ? v : 0;
        public bool IsSpellKnown(int spellId) => _w.KnownSpells.Contains(spellId);

        /// <summary>
        /// Creation is given the same value as Base in this stub. In Decal, Creation is the
        /// attribute's value at character creation and can differ from Base.
        /// </summary>
        public IEnumerable<AttributeInfoWrapper> Attributes => _w.Attributes.Select(a => new AttributeInfoWrapper { Name = a.Key, Base = a.Value, Creation = a.Value });
        public IEnumerable<SkillInfoWrapper> Vitals => _w.VitalBases.Select(v => new SkillInfoWrapper { Name = v.Key, Base = v.Value });

        public AttributeIndexer EffectiveAttribute => new AttributeIndexer(_w);
        public SkillIndexer EffectiveSkill => new SkillIndexer(_w);
        public SkillWrapperIndexer Skills => new SkillWrapperIndexer(_w);

        public event EventHandler LoginComplete;
        public event EventHandler<DeathEventArgs> Death;
        public event EventHandler<ChangeEnchantmentsEventArgs> ChangeEnchantments;

        internal void OnLoginComplete() => LoginComplete?.Invoke(this, EventArgs.Empty);
        internal void OnDeath(string text) => Death?.Invoke(this, new DeathEventArgs(text));
        internal void OnChangeEnchantments() => ChangeEnchantments?.Invoke(this, new ChangeEnchantmentsEventArgs());
    }

    public class AttributeIndexer
    {
        private readonly World _w;
        internal AttributeIndexer(World w) { _w = w; }
        public int this[CharFilterAttributeType t] => _w.Attributes.TryGetValue(t.ToString(), out int v) ? v : 0;
    }

    public class SkillIndexer
    {
        private readonly World _w;
        internal SkillIndexer(World w) { _w = w; }
        public int this[CharFilterSkillType t] => _w.Skills.TryGetValue(t.ToString(), out var s) ? s.Value : 0;
    }

    public class SkillWrapperIndexer
    {
        private readonly World _w;
        internal SkillWrapperIndexer(World w) { _w = w; }
        public SkillInfoWrapper this[CharFilterSkillType t] =>
            _w.Skills.TryGetValue(t.ToString(), out var s) ? new SkillInfoWrapper { Name = t.ToString(), Base = s.Value, Training = s.Training } : null;
    }

    /// <summary>3D markers; each one made is kept so a run can read what was drawn.</summary>
    public class D3DService
    {
        public List<D3DObj> Objects { get; } = new List<D3DObj>();
        public D3DObj NewD3DObj()
        {
            var o = new D3DObj();
            Objects.Add(o);
            return o;
        }
    }

    public class D3DObj : IDisposable
    {
        public D3DShape Shape { get; private set; }
        public int Color { get; set; }
        public float ScaleX { get; set; }
        public float ScaleY { get; set; }
        public float ScaleZ { get; set; }
        public bool Visible { get; set; }
        public bool Disposed { get; private set; }
        public float[] AnchorCoords { get; private set; }
        public void SetShape(D3DShape shape) => Shape = shape;
        public void Anchor(float ns, float ew, float z) => AnchorCoords = new[] { ns, ew, z };
        /// <summary>
        /// This does nothing in this stub. In Decal it turns the marker to face the given point.
        /// </summary>
        public void OrientToCoords(float ns, float ew, float z, bool tilt) { }
        public void Dispose() { Visible = false; Disposed = true; }
    }
}
