/*
 * Blocks an operation only when the target is a protected object and the caller policy reports a
 * mod caller, and logs the operation each time it blocks one. The cheaper object check runs before
 * the caller lookup.
 */
using UnityEngine;

namespace QuateLor
{
    internal static class DalsaZoMutationGuard
    {
        public static bool ShouldBlock(
            Component target,
            string operation)
        {
            if (target == null)
                return false;

            if (!DalsaZoProtection.IsProtectedObject(
                target))
            {
                return false;
            }

            string caller;
            if (!DalsaZoCallerPolicy.TryGetModCaller(
                out caller))
            {
                return false;
            }

            DalsaZoCallerPolicy.LogBlocked(
                operation,
                caller);
            return true;
        }
    }
}
