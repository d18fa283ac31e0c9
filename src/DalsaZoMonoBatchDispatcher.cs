/*
 * Harmony prefixes on the game's batched update service skip its OnUpdate and OnFixedUpdate while
 * DalsaZoAttack reports the game loop as paused. Otherwise they let the original run. The two
 * small patch classes only forward to the shared dispatcher, which holds the one-time log flags.
 */
using HarmonyLib;

namespace QuateLor
{
    /// <summary>
    /// Stops the game's batched Update and FixedUpdate from running while DalsaZoAttack pauses the
    /// game loop. Each warning is logged only once per session.
    /// </summary>
    internal static class DalsaZoMonoBatchDispatcher
    {
        /// <summary>
        /// These flags are static and never reset, so only the first skipped call of each kind is
        /// logged.
        /// </summary>
        private static bool updateFreezeLogged;
        private static bool fixedFreezeLogged;

        public static bool UpdatePrefix(
            Landfall.MonoBatch.MonoBatchService instance)
        {
            // Returning true lets Harmony run the original method, so normal play is unaffected.
            if (!DalsaZoAttack.IsGameLoopPaused)
                return true;

            if (!updateFreezeLogged)
            {
                updateFreezeLogged = true;
                UnityEngine.Debug.LogWarning(
                    "[QuateLor] MonoBatchService.OnUpdate "
                    + "SUPPRESSED during game freeze.");
            }

            // A false return makes Harmony skip the original OnUpdate for this frame.
            return false;
        }

        public static bool FixedUpdatePrefix(
            Landfall.MonoBatch.MonoBatchService instance)
        {
            if (!DalsaZoAttack.IsGameLoopPaused)
                return true;

            if (!fixedFreezeLogged)
            {
                fixedFreezeLogged = true;
                UnityEngine.Debug.LogWarning(
                    "[QuateLor] MonoBatchService.OnFixedUpdate "
                    + "SUPPRESSED during game freeze.");
            }

            return false;
        }
    }

    /// <summary>
    /// The target is named by string and patched when PatchAll runs in QuateLorMain. The patch is
    /// not applied if no method by this name exists.
    /// </summary>
    [HarmonyPatch(
        typeof(Landfall.MonoBatch.MonoBatchService),
        "OnUpdate")]
    internal static class DalsaZoMonoBatchUpdatePatch
    {
        /// <summary>
        /// Harmony fills the parameter with the patched object only because it is named __instance.
        /// </summary>
        private static bool Prefix(
            Landfall.MonoBatch.MonoBatchService __instance)
        {
            return DalsaZoMonoBatchDispatcher.UpdatePrefix(
                __instance);
        }
    }

    [HarmonyPatch(
        typeof(Landfall.MonoBatch.MonoBatchService),
        "OnFixedUpdate")]
    internal static class DalsaZoMonoBatchFixedUpdatePatch
    {
        private static bool Prefix(
            Landfall.MonoBatch.MonoBatchService __instance)
        {
            return DalsaZoMonoBatchDispatcher.FixedUpdatePrefix(
                __instance);
        }
    }
}
