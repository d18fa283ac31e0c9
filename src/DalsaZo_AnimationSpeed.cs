/*
 * Patches the nine-parameter UnitBlueprint.Spawn overload to track which blueprint is spawning and
 * to cancel spawns of blocked units. A max-priority prefix records the blueprint in
 * DalsaZoSpawnContext and saves the previous one in __state. A finalizer restores the previous
 * blueprint whether or not Spawn threw, so nested spawns unwind correctly. Prefix lets DalsaZo
 * blueprints through and returns an empty array for blueprints that DalsaZoBlockedUnits reports as
 * blocked.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace QuateLor
{
    [HarmonyPatch]
    public static class DalsaZoSpawnPatch
    {
        /// <summary>
        /// DalsaZoSpawnHarmonyGuard shares this method, so both refer to the same overload; it
        /// returns null when no overload matches these exact types.
        /// </summary>
        internal static System.Reflection.MethodBase GetSpawnMethod()
        {
            return AccessTools.Method(
                typeof(Landfall.TABS.UnitBlueprint),
                "Spawn",
                new[]
                {
                    typeof(Vector3),
                    typeof(Quaternion),
                    typeof(Landfall.TABS.Team),
                    typeof(Landfall.TABS.Unit).MakeByRefType(),
                    typeof(float),
                    typeof(bool),
                    typeof(bool),
                    typeof(int),
                    typeof(TFBGames.UnitPoolInfo?)
                });
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            return GetSpawnMethod();
        }

        /// <summary>
        /// Highest priority, so the context is set before any other prefix on Spawn runs. Foreign
        /// prefixes and the guard postfixes read it through DalsaZoSpawnContext.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(int.MaxValue)]
        private static void EnterSpawnContext(
            Landfall.TABS.UnitBlueprint __instance,
            out SpawnState __state)
        {
            __state = new SpawnState
            {
                PreviousBlueprint = DalsaZoSpawnContext.Current
            };
            DalsaZoSpawnContext.Current = __instance;
        }

        /// <summary>
        /// Nested example: while blueprint A spawns B, Current goes from A to B, and this finalizer
        /// for B restores A before A's own finalizer restores the value saved before A. Returning
        /// __exception unchanged lets any exception keep propagating.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception ExitSpawnContext(SpawnState __state, Exception __exception)
        {
            if (__state != null)
            {
                DalsaZoSpawnContext.Current = __state.PreviousBlueprint;
            }

            return __exception;
        }

        private static bool Prefix(
            Landfall.TABS.UnitBlueprint __instance,
            out Landfall.TABS.Unit unitToSpawn,
            ref GameObject[] __result)
        {
            unitToSpawn = null;

            // FIRE/S respawns use the vanilla spawn path. Their lifecycle is owned
            // by DalsaZoSceneRespawnManager instead of the regular blocked-unit guard.
            if (DalsaZoSceneRespawnManager.IsDalsaZoBlueprint(__instance))
            {
                return true;
            }

            if (!DalsaZoBlockedUnits.IsBlocked(__instance))
                return true;

            Debug.LogWarning("[QuateLor] SPAWN BLOCKED: " + __instance.Name);

            // The out unitToSpawn stays null, and the caller receives an empty array rather than
            // null.
            __result = new GameObject[0];

            return false;
        }

        private sealed class SpawnState
        {
            public Landfall.TABS.UnitBlueprint PreviousBlueprint;
        }
    }

    internal static class DalsaZoSpawnContext
    {
        /// <summary>
        /// ThreadStatic gives each thread its own current blueprint, so spawns on different threads
        /// do not overwrite each other's context.
        /// </summary>
        [ThreadStatic]
        private static Landfall.TABS.UnitBlueprint current;

        internal static Landfall.TABS.UnitBlueprint Current
        {
            get { return current; }
            set { current = value; }
        }

        internal static bool IsDalsaZoSpawn
        {
            get { return DalsaZoSceneRespawnManager.IsDalsaZoBlueprint(current); }
        }
    }
}
