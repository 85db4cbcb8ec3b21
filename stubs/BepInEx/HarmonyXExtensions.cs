// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which Lib.Harmony 2.4.3 lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
