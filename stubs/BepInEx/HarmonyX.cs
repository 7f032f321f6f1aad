// Stand-in for the one HarmonyX member the plug-in calls that Lib.Harmony lacks: the loader
// ships HarmonyX, where Harmony.UnpatchSelf removes every patch made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
