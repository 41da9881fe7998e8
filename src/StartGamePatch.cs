/*
 * Harmony prefix gating lobby start: with no runtime the original runs, otherwise PrefixStart
 * decides.
 */
namespace ModSyncChecker
{
    public static class StartGamePatch
    {
        private static bool Prefix(MenuPageLobby __instance)
        {
            ModSyncRuntime runtime = ModSyncRuntime.Instance;
            return runtime == null || runtime.PrefixStart(__instance);
        }
    }
}
