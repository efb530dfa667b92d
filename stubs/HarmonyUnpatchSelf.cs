// Stand-in for the one Harmony member the plug-in calls that Lib.Harmony 2.4.3 lacks.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        // Removes this Harmony instance's own patches and no one else's.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
