// Stand-in for HarmonyX's Harmony.UnpatchSelf (BepInEx's Harmony fork), over the real Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
