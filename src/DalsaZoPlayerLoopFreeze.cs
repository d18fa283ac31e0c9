using System;
using System.Linq;
using UnityEngine.LowLevel;

namespace QuateLor
{
    /// <summary>
    /// Freezes the game loop while DalsaZo pauses the battle. The systems that run behaviours'
    /// FixedUpdate, Update, coroutines and LateUpdate are taken out; the game's own systems stay.
    /// One system of this mod stays in to let Tab resume, since no Update runs then.
    /// </summary>
    internal static class DalsaZoPlayerLoopFreeze
    {
        private static readonly Type[] behaviourSystems =
        {
            typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate),
            typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate),
            typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate),
            typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)
        };

        private static PlayerLoopSystem keptLoop;
        private static bool frozen;

        /// <summary>
        /// Returns whether the loop is now frozen. A second call while frozen changes nothing.
        /// </summary>
        public static bool Freeze()
        {
            if (frozen)
                return true;

            keptLoop = PlayerLoop.GetCurrentPlayerLoop();

            PlayerLoopSystem loop = WithoutBehaviourSystems(keptLoop);
            loop.subSystemList = loop.subSystemList
                .Concat(new[]
                {
                    new PlayerLoopSystem
                    {
                        type = typeof(DalsaZoPlayerLoopFreeze),
                        updateDelegate = DalsaZoAttack.CheckForTabResume
                    }
                })
                .ToArray();

            PlayerLoop.SetPlayerLoop(loop);
            frozen = true;

            DalsaZoExternalFreeze.FreezeModdedBehaviours();
            return true;
        }

        /// <summary>
        /// Puts the kept loop back and restores the frozen behaviours. Does nothing when not frozen.
        /// </summary>
        public static void Restore()
        {
            if (!frozen)
                return;

            frozen = false;
            PlayerLoop.SetPlayerLoop(keptLoop);
            DalsaZoExternalFreeze.RestoreModdedBehaviours();
        }

        private static PlayerLoopSystem WithoutBehaviourSystems(PlayerLoopSystem system)
        {
            if (system.subSystemList != null)
            {
                system.subSystemList = system.subSystemList
                    .Where(s => !behaviourSystems.Contains(s.type))
                    .Select(WithoutBehaviourSystems)
                    .ToArray();
            }

            return system;
        }
    }
}
