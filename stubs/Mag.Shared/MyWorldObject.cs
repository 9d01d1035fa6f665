// Stand-in for the Mag.Shared library's item snapshot types, written from the plug-in's
// callers: a plain copy of a world object that can be serialised to JSON.
using System.Collections.Generic;
using System.Linq;
using Decal.Adapter.Wrappers;

namespace Mag.Shared
{
    public class MyWorldObject
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int ObjectClass { get; set; }
        public int ContainerId { get; set; }
        public int Icon { get; set; }
        public bool HasIdData { get; set; }
        public Dictionary<int, int> IntValues { get; set; } = new Dictionary<int, int>();
        public Dictionary<int, double> DoubleValues { get; set; } = new Dictionary<int, double>();
        public Dictionary<int, string> StringValues { get; set; } = new Dictionary<int, string>();
        public List<int> Spells { get; set; } = new List<int>();
        public List<int> ActiveSpells { get; set; } = new List<int>();
    }

    public static class MyWorldObjectCreator
    {
        public static MyWorldObject Create(WorldObject wo)
        {
            var mwo = new MyWorldObject
            {
                Id = wo.Id,
                Name = wo.Name,
                ObjectClass = (int)wo.ObjectClass,
                ContainerId = wo.Container,
                Icon = wo.Icon,
                HasIdData = wo.HasIdData,
            };
            foreach (int k in wo.LongKeys) mwo.IntValues[k] = wo.Values((LongValueKey)k);
            foreach (int k in wo.DoubleKeys) mwo.DoubleValues[k] = wo.Values((DoubleValueKey)k, 0d);
            foreach (int k in wo.StringKeys) mwo.StringValues[k] = wo.Values((StringValueKey)k, "");
            mwo.Spells.AddRange(Enumerable.Range(0, wo.SpellCount).Select(wo.Spell));
            mwo.ActiveSpells.AddRange(Enumerable.Range(0, wo.ActiveSpellCount).Select(wo.ActiveSpell));
            return mwo;
        }
    }
}

namespace Mag.Shared.Spells
{
    public class Spell
    {
        public enum CantripLevels { None, Minor, Moderate, Major, Epic, Legendary }

        public Spell(int id, string name, int family, int cantripLevel, int schoolMask)
        {
            Id = id;
            Name = name;
            Family = family;
            CantripLevel = (CantripLevels)cantripLevel;
            SchoolMask = schoolMask;
        }

        public int Id { get; }
        public string Name { get; }
        public int Family { get; }
        public CantripLevels CantripLevel { get; }
        public int SchoolMask { get; }
    }
}
