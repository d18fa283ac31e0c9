/*
 * While destruction mode is on, finds root objects in the persistent DontDestroyOnLoad scene that
 * hold behaviours from external mod assemblies. Each such root has its components shut down, is
 * moved to a scene created at runtime and is then destroyed. Roots holding protected objects, a
 * service locator, a camera, a canvas, an event system, an audio listener or any of this mod's own
 * behaviours are exempt. QuarantineBurst repeats the sweep on a real-time timer. A Harmony prefix
 * on DontDestroyOnLoad refuses to make externally owned objects persistent in the first place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using HarmonyLib;

namespace QuateLor
{
    internal static class DalsaZoPersistentModObjectGuard
    {
        /// <summary>
        /// Holds the instance IDs of roots already handled. It is cleared at the start and end of
        /// each sweep, so it only prevents repeats within one pass.
        /// </summary>
        private static readonly HashSet<int> processed =
            new HashSet<int>();
        private const string QuarantineSceneName =
            "DalsaZo_Quarantine";
        /// <summary>
        /// The scene struct is cached but re-checked for validity and load state before every use.
        /// </summary>
        private static Scene quarantineScene;

        /// <summary>
        /// A null root counts as exempt, so callers skip it instead of failing. Any single match
        /// anywhere in the hierarchy, inactive children included, exempts the whole root.
        /// </summary>
        private static bool IsProtectedInfrastructure(
            GameObject root)
        {
            if (root == null)
                return true;

            if (DalsaZoProtection.IsProtectedObject(root))
                return true;

            if (root.GetComponentInChildren<
                    ServiceLocator>(true) != null)
            {
                return true;
            }

            if (root.GetComponentInChildren<
                    Camera>(true) != null)
            {
                return true;
            }

            if (root.GetComponentInChildren<
                    Canvas>(true) != null)
            {
                return true;
            }

            if (root.GetComponentInChildren<
                    EventSystem>(true) != null)
            {
                return true;
            }

            if (root.GetComponentInChildren<
                    AudioListener>(true) != null)
            {
                return true;
            }

            MonoBehaviour[] behaviours =
                root.GetComponentsInChildren<
                        MonoBehaviour>(true);

            foreach (MonoBehaviour behaviour
                in behaviours)
            {
                // A root holding even one of this mod's own behaviours is never quarantined.
                if (behaviour != null
                    && behaviour.GetType().Assembly
                        == typeof(
                            DalsaZoPersistentModObjectGuard)
                            .Assembly)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts a GameObject or a Component; any other object type returns false. The test runs
        /// on the transform root, so one external behaviour anywhere under the root marks the whole
        /// hierarchy as externally owned.
        /// </summary>
        public static bool IsExternalModOwned(
            UnityEngine.Object target)
        {
            if (target == null)
                return false;

            GameObject go =
                target as GameObject;
            Component component =
                target as Component;

            if (component != null)
                go = component.gameObject;

            if (go == null)
                return false;

            GameObject root =
                go.transform.root
                    .gameObject;

            if (IsProtectedInfrastructure(root))
                return false;

            MonoBehaviour[] behaviours =
                root.GetComponentsInChildren<
                        MonoBehaviour>(true);

            foreach (MonoBehaviour behaviour
                in behaviours)
            {
                if (behaviour == null)
                    continue;

                if (
                    DalsaZoRuntimeApiGuard
                        .IsExternalModAssembly(
                            behaviour.GetType()
                                .Assembly))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unity reports objects marked with DontDestroyOnLoad as belonging to a scene of that
        /// name, and the name is compared case-insensitively.
        /// </summary>
        private static bool IsPersistentScene(
            Scene scene)
        {
            return scene.IsValid()
                && scene.isLoaded
                && string.Equals(
                    scene.name,
                    "DontDestroyOnLoad",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The lookup order is: the cached scene if it is still loaded, then a loaded scene with
        /// the quarantine name, and only then a newly created empty scene.
        /// </summary>
        private static Scene GetQuarantineScene()
        {
            if (quarantineScene.IsValid()
                && quarantineScene.isLoaded)
            {
                return quarantineScene;
            }

            quarantineScene =
                SceneManager.GetSceneByName(
                    QuarantineSceneName);

            if (!quarantineScene.IsValid()
                || !quarantineScene.isLoaded)
            {
                quarantineScene =
                    SceneManager.CreateScene(
                        QuarantineSceneName);
            }

            return quarantineScene;
        }

        /// <summary>
        /// Visits every component under the root, inactive ones included, and turns off whatever
        /// kind of component each one is. An AudioSource is a Behaviour, so it is both disabled and
        /// stopped.
        /// </summary>
        private static void DisableObjectComponents(
            GameObject root)
        {
            Component[] components =
                root.GetComponentsInChildren<
                        Component>(true);

            foreach (Component component
                in components)
            {
                if (component == null)
                    continue;

                Behaviour behaviour =
                    component as Behaviour;

                if (behaviour != null)
                {
                    try
                    {
                        MonoBehaviour mono =
                            component as MonoBehaviour;

                        if (mono != null)
                        {
                            // Disabling a MonoBehaviour does not stop its running coroutines, so
                            // they are stopped first.
                            mono.StopAllCoroutines();
                            mono.enabled = false;
                        }
                        else
                        {
                            if (behaviour != null)
                                behaviour.enabled = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning(
                            "[DalsaZoIntegrityGuard] Behaviour disable failed: "
                            + ex.Message);
                    }
                }

                Renderer renderer =
                    component as Renderer;

                if (renderer != null)
                    renderer.enabled = false;

                Collider collider =
                    component as Collider;

                if (collider != null)
                    collider.enabled = false;

                AudioSource audio =
                    component as AudioSource;

                if (audio != null)
                    audio.Stop();

                ParticleSystem particles =
                    component as ParticleSystem;

                if (particles != null)
                {
                    particles.Stop(
                        true,
                        ParticleSystemStopBehavior
                            .StopEmittingAndClear);
                }

                Rigidbody body =
                    component as Rigidbody;

                if (body != null)
                {
                    body.velocity = Vector3.zero;
                    body.angularVelocity =
                        Vector3.zero;
                    // Velocities are zeroed and the body made kinematic so physics no longer moves
                    // the object.
                    body.isKinematic = true;
                }
            }
        }

        private static void Quarantine(
            GameObject root)
        {
            if (root == null
                || IsProtectedInfrastructure(root))
            {
                return;
            }

            int id = root.GetInstanceID();

            // Add returns false for an ID already in the set, so a root reached twice in one sweep
            // is handled once.
            if (!processed.Add(id))
                return;

            Debug.LogWarning(
                "[DalsaZoIntegrityGuard] Persistent mod object quarantined: "
                + root.name);

            // This runs outside the try block, so the components are already switched off even if
            // the move or the destroy below throws.
            DisableObjectComponents(root);

            try
            {
                Scene quarantine =
                    GetQuarantineScene();

                // Unity can only move root objects between scenes, so any parent is removed first
                // while keeping the world position.
                if (root.transform.parent != null)
                {
                    root.transform.SetParent(
                        null,
                        true);
                }

                SceneManager.MoveGameObjectToScene(
                    root,
                    quarantine);
                // These hide flags keep the object out of the hierarchy view and out of saves
                // until the destroy takes effect.
                root.hideFlags =
                    HideFlags.HideAndDontSave;

                // Final native disposal.
                UnityEngine.Object.Destroy(
                    root,
                    0f);
            }
            catch (Exception ex)
            {
                // A failed root stays in the processed set, so it is not retried during this
                // sweep.
                Debug.LogError(
                    "[DalsaZoIntegrityGuard] Quarantine failed: "
                    + root.name + " | " + ex);
            }
        }

        public static void QuarantinePersistentRoots()
        {
            if (!DalsaZoModeController
                    .DestructionModeEnabled)
            {
                return;
            }

            processed.Clear();

            // This search also returns inactive objects and assets. Assets have no loaded scene,
            // so the persistent-scene filter below drops them.
            MonoBehaviour[] behaviours =
                Resources.FindObjectsOfTypeAll<
                    MonoBehaviour>();

            // The set collapses duplicates: a root holding ten behaviours is added once.
            HashSet<GameObject> roots =
                new HashSet<GameObject>();

            foreach (MonoBehaviour behaviour
                in behaviours)
            {
                if (behaviour == null)
                    continue;

                Scene scene =
                    behaviour.gameObject.scene;

                if (!IsPersistentScene(scene))
                    continue;

                GameObject root =
                    behaviour.transform.root
                        .gameObject;

                if (
                    IsExternalModOwned(root))
                {
                    roots.Add(root);
                }
            }

            // Roots are collected first and quarantined afterwards, so no object is destroyed
            // while the behaviour array is still being scanned. The null check skips roots Unity
            // has already destroyed.
            foreach (GameObject root in roots)
            {
                if (root != null)
                    Quarantine(root);
            }

            // The count covers every root collected, including any that Quarantine then exempted.
            Debug.LogWarning(
                "[DalsaZoIntegrityGuard] Persistent mod roots processed: " +
                roots.Count);

            processed.Clear();
        }

        /// <summary>
        /// Sweeps once immediately and then every interval of unscaled real time, so it keeps
        /// running when time scale is zero. It stops when the duration has passed or destruction
        /// mode is turned off. For example, duration 3 and interval 0.5 give about six sweeps.
        /// </summary>
        public static IEnumerator
            QuarantineBurst(
                float duration,
                float interval)
        {
            float end =
                Time.realtimeSinceStartup
                + duration;

            while (Time.realtimeSinceStartup < end
                   && DalsaZoModeController
                        .DestructionModeEnabled)
            {
                QuarantinePersistentRoots();

                yield return
                    new WaitForSecondsRealtime(
                        interval);
            }
        }
    }

    /// <summary>
    /// Only the one-argument overload of Object.DontDestroyOnLoad is patched.
    /// </summary>
    [HarmonyPatch(
        typeof(UnityEngine.Object),
        "DontDestroyOnLoad",
        new Type[] {
            typeof(UnityEngine.Object)
        })]
    internal static class DalsaZoNoNewPersistentObjectsPatch
    {
        private static bool Prefix(
            UnityEngine.Object target)
        {
            // With destruction mode off, every call passes through unchanged.
            if (!DalsaZoModeController
                    .DestructionModeEnabled)
            {
                return true;
            }

            if (
                DalsaZoPersistentModObjectGuard
                    .IsExternalModOwned(
                        target))
            {
                Debug.LogWarning(
                    "[DalsaZoIntegrityGuard] External persistent registration blocked: " +
                    target.name);
                // A false return skips the original call, so the object is never made persistent.
                return false;
            }

            return true;
        }
    }
}
