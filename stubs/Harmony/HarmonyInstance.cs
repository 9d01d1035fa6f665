// The Harmony 1 API that the plug-in uses (namespace Harmony), handing on to Lib.Harmony 2.
// Not Harmony 1 itself: only HarmonyInstance.Create, Id, Patch, UnpatchAll and HarmonyMethod.
using System.Reflection;

namespace Harmony
{
    public class HarmonyMethod
    {
        public HarmonyMethod(MethodInfo method) { Method = method; }
        public MethodInfo Method { get; }
        internal global::HarmonyLib.HarmonyMethod ToLib() => new global::HarmonyLib.HarmonyMethod(Method);
    }

    public class HarmonyInstance
    {
        private readonly global::HarmonyLib.Harmony _harmony;
        private HarmonyInstance(string id) { _harmony = new global::HarmonyLib.Harmony(id); }

        public static HarmonyInstance Create(string id) => new HarmonyInstance(id);
        public string Id => _harmony.Id;

        public MethodInfo Patch(MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod transpiler) =>
            _harmony.Patch(original, prefix?.ToLib(), postfix?.ToLib(), transpiler?.ToLib());

        public void UnpatchAll(string harmonyID) => _harmony.UnpatchAll(harmonyID);
    }
}
