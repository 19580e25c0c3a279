// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony lacks: removes every patch that this instance owns.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
