// Stand-in for HarmonyX's Harmony.UnpatchSelf, which BepInEx ships and Lib.Harmony lacks: hands on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
