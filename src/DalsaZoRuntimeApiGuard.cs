using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QuateLor
{
    /// <summary>
    /// Guards the runtime API that keeps this mod's patches in force: Harmony's own patch removal.
    /// Every removal goes through PatchProcessor.Unpatch, so a prefix there refuses another mod's
    /// call that would remove this mod's patches. Calls from this mod, the game, Unity, the loader
    /// and Harmony go through, and so does another mod removing its own patches.
    /// </summary>
    internal static class DalsaZoRuntimeApiGuard
    {
        private static readonly Assembly ownAssembly = typeof(DalsaZoRuntimeApiGuard).Assembly;
        private static bool initialized;

        public static void Initialize()
        {
            if (initialized)
                return;

            initialized = true;

            Harmony harmony = new Harmony("QuateLor.RuntimeApiGuard");

            harmony.Patch(
                AccessTools.Method(typeof(PatchProcessor), "Unpatch", new[] { typeof(HarmonyPatchType), typeof(string) }),
                new HarmonyMethod(typeof(DalsaZoRuntimeApiGuard), nameof(UnpatchOwnerPrefix)));

            harmony.Patch(
                AccessTools.Method(typeof(PatchProcessor), "Unpatch", new[] { typeof(MethodInfo) }),
                new HarmonyMethod(typeof(DalsaZoRuntimeApiGuard), nameof(UnpatchMethodPrefix)));

            Debug.Log("[QuateLor] Runtime API guard installed.");
        }

        /// <summary>
        /// The game's own assemblies and this mod's are not external; another mod's is.
        /// </summary>
        public static bool IsExternalModAssembly(Assembly assembly)
        {
            return DalsaZoExternalFreeze.IsThirdPartyServiceAssembly(assembly);
        }

        /// <summary>
        /// Unpatch(type, harmonyID): "*" removes every owner's patches of the original.
        /// </summary>
        private static bool UnpatchOwnerPrefix(PatchProcessor __instance, string harmonyID)
        {
            MethodBase original = Traverse.Create(__instance).Field("original").GetValue<MethodBase>();
            Patches patches = original == null ? null : Harmony.GetPatchInfo(original);

            if (patches == null)
                return true;

            bool removesOwn = patches.Prefixes
                .Concat(patches.Postfixes)
                .Concat(patches.Transpilers)
                .Concat(patches.Finalizers)
                .Any(p => (harmonyID == "*" || p.owner == harmonyID) &&
                    p.PatchMethod.DeclaringType != null &&
                    p.PatchMethod.DeclaringType.Assembly == ownAssembly);

            return Allow(removesOwn);
        }

        private static bool UnpatchMethodPrefix(MethodInfo patch)
        {
            return Allow(
                patch != null &&
                patch.DeclaringType != null &&
                patch.DeclaringType.Assembly == ownAssembly);
        }

        private static bool Allow(bool removesOwnPatches)
        {
            string caller;

            if (!removesOwnPatches ||
                !DalsaZoModOrigin.TryFindExternalCaller(out caller))
            {
                return true;
            }

            DalsaZoCallerPolicy.LogBlocked("Harmony.Unpatch", caller);
            return false;
        }
    }
}
