// Part of the Decal stand-in: on Mono, Marshal.ReleaseComObject throws for objects that are not
// COM objects. The stand-in's COM-like objects (SkillInfo, Enchantment) are released through
// this Harmony prefix instead; every other object goes to the real method.
using System.Runtime.InteropServices;
using Decal.Interop.Filters;

namespace Decal.Adapter
{
    internal static class ComRelease
    {
        private static bool _installed;

        internal static void Install()
        {
            if (_installed) return;
            _installed = true;
            var original = typeof(Marshal).GetMethod(nameof(Marshal.ReleaseComObject), new[] { typeof(object) });
            var prefix = typeof(ComRelease).GetMethod(nameof(Prefix), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            new HarmonyLib.Harmony("decal.standin.comrelease").Patch(original, new HarmonyLib.HarmonyMethod(prefix));
        }

        private static bool Prefix(object __0, ref int __result)
        {
            if (!(__0 is SkillInfo) && !(__0 is Enchantment)) return true;
            __result = 0;
            return false;
        }
    }
}
