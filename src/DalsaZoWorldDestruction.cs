using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QuateLor
{
    /// <summary>
    /// This type removes map objects from the active scene only while the removal window is open,
    /// and at most once per scene handle.
    /// </summary>
    internal static class DalsaZoWorldDestruction
    {
        /// <summary>
        /// The value -1 means no scene has been processed yet, so the first call always resets the
        /// guard.
        /// </summary>
        private static int lastSceneHandle = -1;
        private static bool executed;
        private static int destroyedObjects;

        /// <summary>
        /// Both sets hold instance IDs and are valid only during a single DestroyActiveScene call.
        /// </summary>
        private static readonly HashSet<int> protectedSubtrees =
            new HashSet<int>();

        private static readonly HashSet<int> protectedAncestors =
            new HashSet<int>();

        /// <summary>
        /// An object with any of these components protects itself and its entire subtree.
        /// </summary>
        private static bool IsProtectedAnchor(GameObject go)
        {
            if (go.GetComponent<DalsaZoIndestructibleTag>() != null)
                return true;

            if (go.GetComponent<Camera>() != null)
                return true;

            if (go.GetComponent<Canvas>() != null)
                return true;

            if (go.GetComponent<EventSystem>() != null)
                return true;

            if (go.GetComponent<AudioListener>() != null)
                return true;

            if (go.GetComponent<GraphicRaycaster>() != null)
                return true;

            if (go.GetComponent<ServiceLocator>() != null)
                return true;

            return false;
        }

        private static void BuildProtectionSets(
            GameObject[] roots)
        {
            protectedSubtrees.Clear();
            protectedAncestors.Clear();

            foreach (GameObject root in roots)
            {
                if (root == null)
                {
                    continue;
                }

                // Passing true includes inactive objects, so disabled cameras or canvases are
                // still protected.
                Transform[] nodes =
                    root.GetComponentsInChildren<Transform>(true);

                foreach (Transform node in nodes)
                {
                    if (node == null ||
                        !IsProtectedAnchor(node.gameObject))
                    {
                        continue;
                    }

                    Transform[] protectedNodes =
                        node.GetComponentsInChildren<Transform>(true);

                    foreach (Transform protectedNode in protectedNodes)
                    {
                        protectedSubtrees.Add(
                            protectedNode.gameObject.GetInstanceID());
                    }

                    // Ancestors are recorded so ProcessNode descends through them instead of
                    // destroying the path to an anchor.
                    for (Transform parent = node.parent;
                         parent != null;
                         parent = parent.parent)
                    {
                        protectedAncestors.Add(
                            parent.gameObject.GetInstanceID());
                    }
                }
            }
        }

        private static bool HasMapComponents(GameObject go)
        {
            return go.GetComponent<Renderer>() != null ||
                   go.GetComponent<Terrain>() != null ||
                   go.GetComponent<Collider>() != null ||
                   go.GetComponent<Light>() != null ||
                   go.GetComponent<ReflectionProbe>() != null ||
                   go.GetComponent<WindZone>() != null ||
                   go.GetComponent<LODGroup>() != null;
        }

        private static void ProcessNode(Transform node)
        {
            if (node == null)
                return;

            GameObject go = node.gameObject;
            int instanceId = go.GetInstanceID();

            // Any subtree rooted at a Canvas, Camera, EventSystem, or another
            // protected anchor is left untouched, children included.
            if (protectedSubtrees.Contains(instanceId))
                return;

            // Preserve the route to a protected anchor, but still scan its
            // unprotected children.
            if (protectedAncestors.Contains(instanceId))
            {
                ProcessChildren(node);
                return;
            }

            // The first node carrying any map component is destroyed along with its whole subtree.
            // Its children are not visited, and the counter counts subtrees rather than objects.
            if (HasMapComponents(go))
            {
                // Destroy is deferred until the end of the frame, so the object is still present
                // for the rest of this traversal.
                Object.Destroy(go, 0f);
                destroyedObjects++;
                return;
            }

            ProcessChildren(node);
        }

        private static void ProcessChildren(Transform parent)
        {
            // Snapshot children because destroying a node would otherwise
            // mutate the transform enumeration being iterated.
            int childCount = parent.childCount;
            List<Transform> children =
                new List<Transform>(childCount);

            for (int i = 0; i < childCount; i++)
            {
                children.Add(parent.GetChild(i));
            }

            foreach (Transform child in children)
            {
                if (child != null)
                    ProcessNode(child);
            }
        }

        public static void DestroyActiveScene()
        {
            // Only runs while the DalsaZo removal window is open.
            if (!DalsaZoAttack.ForceRemovalWindow)
            {
                Debug.LogWarning(
                    "[QuateLor] World destruction rejected: "
                    + "DalsaZo removal window is inactive.");
                return;
            }

            Scene scene = SceneManager.GetActiveScene();

            if (!scene.IsValid() || !scene.isLoaded)
            {
                Debug.LogError(
                    "[QuateLor] Active scene is unavailable!");
                return;
            }

            // Re-open the one-shot guard only when a different scene
            // becomes active.
            if (lastSceneHandle != scene.handle)
            {
                lastSceneHandle = scene.handle;
                executed = false;
            }

            if (executed)
                return;

            // The guard is set before any work, so a call that fails partway through is not
            // retried for this scene.
            executed = true;
            destroyedObjects = 0;

            Debug.LogWarning(
                "[QuateLor] WORLD DESTRUCTION STARTED!");

            try
            {
                GameObject[] roots =
                    scene.GetRootGameObjects();

                // Protection must be computed for every root before any root is processed, since
                // anchors can sit under any root.
                BuildProtectionSets(roots);

                foreach (GameObject root in roots)
                {
                    if (root == null)
                    {
                        continue;
                    }

                    ProcessNode(root.transform);
                }

                // Clear the global lighting state of the scene.
                RenderSettings.skybox = null;
                RenderSettings.sun = null;
                RenderSettings.fog = false;

                DalsaZoPersistentModObjectGuard.QuarantinePersistentRoots();

                Debug.LogWarning(
                    "[QuateLor] WORLD DESTRUCTION FINISHED. "
                    + "Destroyed objects: "
                    + destroyedObjects);
            }
            catch (System.Exception e)
            {
                Debug.LogError(
                    "[QuateLor] WORLD DESTRUCTION ERROR: "
                    + e);
            }
            finally
            {
                // The sets are cleared even after an exception, so no stale IDs survive into the
                // next scene.
                protectedSubtrees.Clear();
                protectedAncestors.Clear();
            }
        }
    }
}
