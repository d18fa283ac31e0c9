/*
 * Walks the current call stack and reports the first frame whose method belongs to an assembly
 * that is not this one, not dynamic and not on a fixed list of runtime, engine, game and loader
 * assemblies. The result is formatted as "Assembly :: Namespace.Type.Method". Frames are visited
 * from the innermost outward, so the closest qualifying method is the one reported.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace QuateLor
{
    internal static class DalsaZoModOrigin
    {
        /// <summary>
        /// Matches either an exact name or an ordinal, case-sensitive prefix. For example,
        /// "UnityEngine.CoreModule" matches through the "UnityEngine" prefix, and "0Harmony" needs
        /// its own entry because it starts with a digit.
        /// </summary>
        private static bool IsTrustedAssembly(string name)
        {
            return name == "mscorlib"
                || name == "netstandard"
                || name == "System"
                || name.StartsWith("System.", StringComparison.Ordinal)
                || name == "Assembly-CSharp"
                || name == "Assembly-CSharp-firstpass"
                || name == "TFBGames"
                || name == "Unity.Entities"
                || name == "Unity.Mathematics"
                || name == "Unity.Collections"
                || name.StartsWith("UnityEngine", StringComparison.Ordinal)
                || name.StartsWith("Unity.", StringComparison.Ordinal)
                || name.StartsWith("Landfall.", StringComparison.Ordinal)
                || name.StartsWith("Mono.", StringComparison.Ordinal)
                || name.StartsWith("BepInEx.", StringComparison.Ordinal)
                || name.StartsWith("MonoMod.", StringComparison.Ordinal)
                || name.StartsWith("0Harmony", StringComparison.Ordinal)
                || name.StartsWith("Harmony", StringComparison.Ordinal);
        }

        public static bool TryFindExternalCaller(
            out string caller)
        {
            caller = null;
            // Skipping two frames drops this method and the method that called it, so the search
            // starts at the caller's caller; false means no file or line data is captured.
            StackTrace stack =
                new StackTrace(2, false);

            StackFrame[] frames =
                stack.GetFrames();

            // GetFrames can return null when no frames were captured, and that case is treated as
            // no external caller.
            if (frames == null)
                return false;

            Assembly self =
                typeof(
                    DalsaZoModOrigin)
                    .Assembly;

            foreach (StackFrame frame
                in frames)
            {
                MethodBase method =
                    frame.GetMethod();

                // Frames can lack a method or a declaring type, and such frames carry no assembly
                // to test, so they are passed over.
                if (method == null
                    || method.DeclaringType
                    == null)
                {
                    continue;
                }

                Assembly owner =
                    method
                        .DeclaringType
                        .Assembly;

                // Frames from this mod's own assembly and from runtime-emitted assemblies are
                // skipped, so the search continues outward past them.
                if (owner == self
                    || owner.IsDynamic)
                {
                    continue;
                }

                string ownerName =
                    owner.GetName().Name
                    ?? "";

                if (IsTrustedAssembly(
                    ownerName))
                {
                    continue;
                }

                // The first frame to pass every filter wins. For example, a frame from assembly
                // "OtherMod" in type "OtherMod.Spawner", method "Run", yields "OtherMod ::
                // OtherMod.Spawner.Run".
                caller =
                    ownerName + " :: "
                    + method.DeclaringType
                        .FullName + "."
                    + method.Name;

                return true;
            }

            return false;
        }
    }
}
