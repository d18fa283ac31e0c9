/*
 * Stops protected objects from being moved, destroyed or deactivated, and cancels vanilla winner
 * selection while DalsaZoAttack.BlockVanillaVictory is set. Each class is a Harmony prefix that
 * returns false to skip the original Unity or game method. Transform setters are checked by
 * DalsaZoMutationGuard.ShouldBlock. Destroy calls go through two overlapping patches,
 * DalsaZoFinalMethodPolicy.Allows first and then DalsaZoProtection.IsProtectedObject.
 * SetActive(false) is also checked by IsProtectedObject.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QuateLor
{
    // ============================================================
    // TRANSFORM BLOCKER
    // ============================================================

    [HarmonyPatch]
    internal static class DalsaZoTransformMutationPatch
    {
        /// <summary>
        /// Only setters are targeted, so reading these properties is unaffected, and scale is
        /// guarded only through localScale.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[] properties = new string[]
            {
                "position",
                "rotation",
                "localPosition",
                "localRotation",
                "localScale"
            };

            foreach (string property in properties)
            {
                MethodBase setter =
                    AccessTools.PropertySetter(
                        typeof(Transform),
                        property);

                // A name with no setter gives null and is skipped rather than handed to Harmony.
                if (setter != null)
                    yield return setter;
            }
        }

        /// <summary>
        /// When ShouldBlock returns true for this transform, the prefix returns false, so the
        /// assignment is dropped and the transform keeps its old value.
        /// </summary>
        private static bool Prefix(Transform __instance)
        {
            return !DalsaZoMutationGuard.ShouldBlock(
                __instance,
                "Transform mutation");
        }
    }


    /// <summary>
    /// It targets the same Destroy methods as DalsaZoUnityDestroyPatch, and Priority.First orders
    /// this prefix ahead of that one.
    /// </summary>
    [HarmonyPatch]
    [HarmonyPriority(Priority.First)]
    internal static class DalsaZoUnityDestroyPatchWrap
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[] names =
            {
                "Destroy",
                "DestroyImmediate",
                "DestroyObject"
            };

            foreach (MethodInfo method in
                AccessTools.GetDeclaredMethods(typeof(Object)))
            {
                // Only static overloads are kept because the prefix reads the target object from
                // the first argument, __0.
                if (!method.IsStatic)
                    continue;

                bool supportedName = false;
                for (int i = 0; i < names.Length; i++)
                {
                    if (method.Name == names[i])
                    {
                        supportedName = true;
                        break;
                    }
                }

                if (!supportedName)
                    continue;

                ParameterInfo[] parameters = method.GetParameters();

                // The first parameter must be exactly UnityEngine.Object so that __0 binds to the
                // object being destroyed.
                if (parameters.Length == 0 ||
                    parameters[0].ParameterType != typeof(Object))
                {
                    continue;
                }

                if (parameters.Length == 1)
                {
                    yield return method;
                    continue;
                }

                // Beyond one parameter, only the (Object, float) form of Destroy or DestroyObject
                // and the (Object, bool) form of DestroyImmediate are accepted; any other
                // two-parameter overload, and any longer one, is left unpatched.
                if (parameters.Length != 2)
                    continue;

                System.Type secondType = parameters[1].ParameterType;

                if ((method.Name == "Destroy" ||
                     method.Name == "DestroyObject") &&
                    secondType == typeof(float))
                {
                    yield return method;
                }
                else if (method.Name == "DestroyImmediate" &&
                         secondType == typeof(bool))
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// __0 is the first argument by position, which is the object in every collected overload.
        /// </summary>
        private static bool Prefix(
            Object __0)
        {
            // The policy answers false to cancel the destroy.
            return DalsaZoFinalMethodPolicy.Allows(__0);
        }
    }

    [HarmonyPatch]
    internal static class DalsaZoUnityDestroyPatch
    {
        private static IEnumerable<MethodBase>
        TargetMethods()
        {
            List<MethodInfo> methods =
                AccessTools.GetDeclaredMethods(
                    typeof(Object));

            foreach (MethodInfo method in methods)
            {
                if (!method.IsStatic)
                    continue;

                // Unlike the wrap patch, DestroyObject is not included, and any number of
                // parameters after the Object argument is accepted.
                if (method.Name != "Destroy" &&
                    method.Name != "DestroyImmediate")
                    continue;

                ParameterInfo[] p =
                    method.GetParameters();

                if (p.Length == 0)
                    continue;

                if (p[0].ParameterType !=
                    typeof(Object))
                    continue;

                yield return method;
            }
        }

        private static bool Prefix(
            Object __0)
        {
            // Unity's overloaded == also treats an already destroyed object as null, so those
            // calls pass straight through to the original.
            if (__0 == null)
                return true;

            if (
                DalsaZoProtection
                    .IsProtectedObject(__0))
            {
                Debug.Log(
                    "[QuateLor] BLOCKED DESTROY: " +
                    __0.name);

                return false;
            }

            return true;
        }
    }

    // ============================================================
    // SETACTIVE(FALSE) BLOCKER
    // ============================================================

    [HarmonyPatch(
        typeof(UnityEngine.GameObject),
        "SetActive",
        new System.Type[]
        { typeof(bool) })]
    internal static class DalsaZoSetActivePatch
    {
        private static bool Prefix(
            GameObject __instance,
            bool __0)
        {
            // Only deactivation is checked; SetActive(true) always runs.
            if (__0)
                return true;

            if (
                DalsaZoProtection
                    .IsProtectedObject(
                        __instance))
            {
                Debug.Log(
                    "[QuateLor] BLOCKED SETACTIVE FALSE: " +
                    __instance.name);

                return false;
            }

            return true;
        }
    }

    // ============================================================
    // VICTORY BLOCKER
    // ============================================================

    [HarmonyPatch(
        typeof(Landfall.TABS.GameMode
            .BaseGameMode),
        "OnWinnerDecided")]
    internal static class
    DalsaZoOnWinnerDecidedPatch
    {
        /// <summary>
        /// This is the same flag gate as DalsaZoAdditionalVictoryGatePatch, applied with default
        /// priority to the method that reacts to a decided winner.
        /// </summary>
        private static bool Prefix()
        {
            if (!DalsaZoAttack
                .BlockVanillaVictory)
                return true;

            return false;
        }
    }

    [HarmonyPatch(
        typeof(Landfall.TABS.GameMode
            .BaseGameMode),
        "DecideWinner")]
    internal static class
    DalsaZoDecideWinnerPatch
    {
        /// <summary>
        /// It gates winner selection itself and reads the flag on each call, so clearing the flag
        /// resumes normal selection without re-patching.
        /// </summary>
        private static bool Prefix()
        {
            if (!DalsaZoAttack
                .BlockVanillaVictory)
                return true;

            return false;
        }
    }
}
