/*
 * Keeps the game from finishing a match while DalsaZoAttack.BlockVanillaVictory is set, by putting
 * a first-priority prefix on several match-over methods found by reflection. TargetMethods
 * collects BaseGameMode's DelayedCheckMatchOver overloads and its MatchOver setter, plus
 * OnMatchOver methods on two types looked up by full name. A type or setter that cannot be found
 * is left out. The shared Prefix returns false for every target while the flag is on, which skips
 * the method body.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;

namespace QuateLor
{
    // These extra gates stop vanilla victory in the match-over paths as well.
    [HarmonyPatch]
    [HarmonyPriority(Priority.First)]
    internal static class DalsaZoAdditionalVictoryGatePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(
                typeof(BaseGameMode)))
            {
                // GetDeclaredMethods lists only methods declared on BaseGameMode itself, so
                // overrides in derived game modes are not collected; every overload with this name
                // on BaseGameMode is.
                if (method.Name == "DelayedCheckMatchOver")
                {
                    yield return method;
                }
            }

            MethodInfo matchOverSetter =
                AccessTools.PropertySetter(typeof(BaseGameMode), "MatchOver");

            if (matchOverSetter != null)
            {
                yield return matchOverSetter;
            }

            System.Type stateManagerType =
                AccessTools.TypeByName("Landfall.TABS.GameState.GameStateManager");

            if (stateManagerType != null)
            {
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(
                    stateManagerType))
                {
                    // The ordinal case-insensitive match also accepts names that differ only in
                    // case.
                    if (string.Equals(
                        method.Name,
                        "OnMatchOver",
                        System.StringComparison.OrdinalIgnoreCase))
                    {
                        yield return method;
                    }
                }
            }

            System.Type propagatorType = AccessTools.TypeByName(
                "Landfall.TABS.WinConditions.WinConditionPropagator");

            if (propagatorType != null)
            {
                foreach (MethodInfo method in AccessTools.GetDeclaredMethods(
                    propagatorType))
                {
                    if (string.Equals(
                        method.Name,
                        "OnMatchOver",
                        System.StringComparison.OrdinalIgnoreCase))
                    {
                        yield return method;
                    }
                }
            }
        }

        /// <summary>
        /// It takes no parameters so the same prefix fits every target signature; for the MatchOver
        /// setter, returning false means the new value is never assigned.
        /// </summary>
        private static bool Prefix()
        {
            return !DalsaZoAttack.BlockVanillaVictory;
        }
    }
}
