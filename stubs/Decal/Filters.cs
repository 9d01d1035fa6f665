// Stand-in for Decal's COM filter and file-service types (Decal.Interop.Core,
// Decal.Interop.Filters, Decal.Filters): the character's skills and enchantments, and the
// spell, skill and cell tables that the host loads into the stand-in world.
using System;
using System.Collections.Generic;
using System.Linq;
using Decal.Adapter;
using Decal.Adapter.Wrappers;

namespace Decal.Interop.Core
{
    public enum eMagicSchool { None, WarMagic, LifeMagic, ItemEnchantment, CreatureEnchantment, VoidMagic }
}

namespace Decal.Interop.Filters
{
    public enum eSkillID { }
    public enum eTrainingType { eTrainUnusable, eTrainUntrained, eTrainTrained, eTrainSpecialized }

    /// <summary>One skill of the character, handed out as a COM object in the real host.</summary>
    public class SkillInfo
    {
        public string Name { get; internal set; }
        public int Base { get; internal set; }
        public eTrainingType Training { get; internal set; }
    }

    /// <summary>One enchantment on the character, handed out as a COM object in the real host.</summary>
    public class Enchantment
    {
        public int SpellID { get; internal set; }
        public int TimeRemaining { get; internal set; }
    }

    /// <summary>The character's underlying statistics (CharacterFilter.Underlying).</summary>
    public class CharacterStats
    {
        private readonly World _w;
        internal CharacterStats(World w) { _w = w; }

        public SkillInfo get_Skill(eSkillID id)
        {
            string name = ((CharFilterSkillType)(int)id).ToString();
            _w.Skills.TryGetValue(name, out var s);
            return new SkillInfo { Name = name, Base = s.Value, Training = (eTrainingType)(int)s.Training };
        }

        public int EnchantmentCount => _w.Enchantments.Count;
        public Enchantment get_Enchantment(int index)
        {
            var e = _w.Enchantments[index];
            return new Enchantment { SpellID = e.SpellId, TimeRemaining = e.TimeRemaining };
        }
    }
}

namespace Decal.Filters
{
    public class Spell
    {
        public int Id { get; internal set; }
        public string Name { get; internal set; }
        public int Family { get; internal set; }
        public int Difficulty { get; internal set; }
        public double Duration { get; internal set; }
        public bool IsDebuff { get; internal set; }
        public bool IsOffensive { get; internal set; }
        public Decal.Interop.Core.eMagicSchool School { get; internal set; }
        public int IconId { get; internal set; }
    }

    public class SpellTable
    {
        internal readonly Dictionary<int, Spell> Spells = new Dictionary<int, Spell>();
        public Spell GetById(int id) => Spells.TryGetValue(id, out var s) ? s : null;
        public int Length => Spells.Count;
    }

    public class Skill
    {
        public int Id { get; internal set; }
        public string Name { get; internal set; }
    }

    public class SkillTable
    {
        internal readonly List<Skill> Skills = new List<Skill>();
        public int Length => Skills.Count;
        public Skill this[int index] => Skills[index];
    }

    /// <summary>The game's data files: the spell and skill tables and the cell files.</summary>
    public class FileService
    {
        public SpellTable SpellTable { get; } = new SpellTable();
        public SkillTable SkillTable { get; } = new SkillTable();
        internal readonly Dictionary<int, byte[]> Cells = new Dictionary<int, byte[]>();
        public byte[] GetCellFile(int id) => Cells.TryGetValue(id, out var b) ? b : null;
    }
}
