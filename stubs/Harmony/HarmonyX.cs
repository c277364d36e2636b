// Stand-in for HarmonyX's one extra member the plugin calls: Lib.Harmony (the served package) has no
// Harmony.UnpatchSelf, which HarmonyX adds. It removes every patch this Harmony instance applied.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
