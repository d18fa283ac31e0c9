/*
 * Keeps other mods' prefixes on UnitBlueprint.Spawn from cancelling a spawn that
 * DalsaZoSpawnContext marks as a DalsaZo spawn. Refresh reads the patch info for Spawn and
 * attaches one of this class's postfixes, under its own Harmony id, to each foreign prefix method
 * that returns bool or takes a ref bool __runOriginal. At call time, inside a DalsaZo spawn, the
 * postfix forces the prefix's bool result to true and writes true into its __runOriginal argument.
 * Other spawns keep the foreign prefix's decision.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QuateLor
{
    internal static class DalsaZoSpawnHarmonyGuard
    {
        private const string HarmonyId = "QuateLor.SpawnHarmonyGuard";
        private static readonly Harmony GuardHarmony = new Harmony(HarmonyId);

        /// <summary>
        /// This is the unscaled time before which a non-forced Refresh does nothing; it uses
        /// unscaled time so it keeps advancing when Time.timeScale is 0.
        /// </summary>
        private static float nextRefresh;

        /// <summary>
        /// AccessTools.Method returns null if the lookup fails, and Refresh checks for that before
        /// patching.
        /// </summary>
        private static readonly MethodInfo BooleanPostfix =
            AccessTools.Method(
                typeof(DalsaZoSpawnHarmonyGuard),
                nameof(ForceBooleanPrefixResult));

        private static readonly MethodInfo RunOriginalPostfix =
            AccessTools.Method(
                typeof(DalsaZoSpawnHarmonyGuard),
                nameof(ForceRunOriginalFlag));

        public static void Refresh()
        {
            Refresh(false);
        }

        public static void RefreshNow()
        {
            Refresh(true);
        }

        private static void Refresh(bool force)
        {
            // Throttle example: a call at 3.2 s sets nextRefresh to 3.7 s, so Refresh() calls
            // before 3.7 s return early, while RefreshNow still scans.
            if (!force && Time.unscaledTime < nextRefresh)
                return;

            nextRefresh = Time.unscaledTime + 0.5f;

            MethodBase spawn = DalsaZoSpawnPatch.GetSpawnMethod();

            if (spawn == null)
                return;

            Patches patches;

            try
            {
                patches = Harmony.GetPatchInfo(spawn);
            }
            catch (Exception ex)
            {
                Debug.LogError(
                    "[DalsaZoSpawnHarmonyGuard] Could not inspect Spawn patches: " +
                    ex);
                return;
            }

            if (patches == null)
                return;

            // Prefixes added after a scan are picked up only on a later Refresh.
            foreach (Patch prefix in patches.Prefixes)
            {
                MethodInfo patchMethod = prefix.PatchMethod;

                if (patchMethod == null || patchMethod.DeclaringType == null)
                    continue;

                // This guard exists only to protect FIRE/S from OTHER mods.
                // QuateLor's own internal Spawn prefixes are not eligible.
                if (!DalsaZoRuntimeApiGuard.IsExternalModAssembly(
                    patchMethod.DeclaringType.Assembly))
                {
                    continue;
                }

                bool hasBooleanResult =
                    patchMethod.ReturnType == typeof(bool);

                bool hasRunOriginal =
                    HasRunOriginalParameter(patchMethod);

                // A void prefix without __runOriginal has no way to skip the original, so it needs
                // no postfix.
                if (!hasBooleanResult && !hasRunOriginal)
                    continue;

                // A bool-returning prefix gets ForceBooleanPrefixResult, which also sets
                // __runOriginal, so one postfix covers prefixes that have both.
                MethodInfo postfix = hasBooleanResult
                    ? BooleanPostfix
                    : RunOriginalPostfix;

                if (postfix == null)
                    continue;

                // This keeps repeated Refresh calls from attaching the same postfix twice to one
                // prefix.
                if (HasOurPostfix(patchMethod, postfix))
                    continue;

                try
                {
                    // Priority int.MinValue places this postfix after any other postfix on that
                    // prefix method, so its value is the last one written.
                    GuardHarmony.Patch(
                        patchMethod,
                        postfix: new HarmonyMethod(postfix)
                        {
                            priority = int.MinValue
                        });

                    Debug.LogWarning(
                        "[DalsaZoSpawnHarmonyGuard] FOREIGN PREFIX PROTECTED: " +
                        prefix.owner + " | " +
                        patchMethod.DeclaringType.FullName + "." +
                        patchMethod.Name);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning(
                        "[DalsaZoSpawnHarmonyGuard] Could not protect prefix: " +
                        patchMethod.Name + " | " + ex);
                }
            }
        }

        private static bool HasRunOriginalParameter(MethodInfo method)
        {
            ParameterInfo[] parameters = method.GetParameters();

            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo p = parameters[i];

                // Harmony injects __runOriginal by this exact name, and only a by-ref bool counts.
                if (p.Name != "__runOriginal")
                    continue;

                if (p.ParameterType.IsByRef &&
                    p.ParameterType.GetElementType() == typeof(bool))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasOurPostfix(
            MethodBase original,
            MethodInfo expectedPostfix)
        {
            Patches info = Harmony.GetPatchInfo(original);

            if (info == null)
                return false;

            foreach (Patch postfix in info.Postfixes)
            {
                if (postfix.owner == HarmonyId &&
                    postfix.PatchMethod == expectedPostfix)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This is attached as a postfix to a foreign prefix, so __result is that prefix's return
        /// value and __args and __originalMethod describe the prefix, not Spawn.
        /// </summary>
        private static void ForceBooleanPrefixResult(
            object[] __args,
            ref bool __result,
            MethodBase __originalMethod)
        {
            if (!DalsaZoSpawnContext.IsDalsaZoSpawn)
                return;

            // Overwriting the foreign prefix's result prevents it from forcing
            // vanilla Spawn to skip its original body.
            __result = true;
            SetRunOriginalArgument(__args, __originalMethod);
        }

        private static void ForceRunOriginalFlag(
            object[] __args,
            MethodBase __originalMethod)
        {
            if (!DalsaZoSpawnContext.IsDalsaZoSpawn)
                return;

            SetRunOriginalArgument(__args, __originalMethod);
        }

        private static void SetRunOriginalArgument(
            object[] args,
            MethodBase method)
        {
            if (args == null || method == null)
                return;

            ParameterInfo[] parameters = method.GetParameters();
            // The loop is bounded by both lengths so a shorter args array is never indexed past
            // its end.
            int count = Math.Min(args.Length, parameters.Length);

            for (int i = 0; i < count; i++)
            {
                ParameterInfo p = parameters[i];

                if (p.Name != "__runOriginal")
                    continue;

                if (p.ParameterType.IsByRef &&
                    p.ParameterType.GetElementType() == typeof(bool))
                {
                    // Replaces the boxed value in the prefix's argument array with true.
                    args[i] = true;
                }
            }
        }
    }
}
