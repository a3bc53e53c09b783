// Stand-in for the one HarmonyX member the plug-in calls that Lib.Harmony lacks: UnpatchSelf,
// handed on to Lib.Harmony's own UnpatchAll for this instance's id.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
