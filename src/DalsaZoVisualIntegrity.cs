using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace QuateLor
{
    /// <summary>
    /// Keeps private copies of the mesh, materials and local transform taken at Initialize. The
    /// transform is corrected every LateUpdate, while mesh and materials are audited at most once
    /// every 0.1 seconds of unscaled time.
    /// </summary>
    public class DalsaZoVisualIntegrity : MonoBehaviour
    {
        private MeshFilter meshFilter;
        private MeshRenderer meshRenderer;

        private Mesh pristineMesh;
        private Mesh activeMesh;

        private Material[] pristineMaterials;
        private Material[] activeMaterials;

        private Vector3[] baselineVertices;
        private Vector3[] baselineNormals;
        private int[][] baselineIndices;

        private Transform originalParent;
        private Vector3 originalPosition;
        private Quaternion originalRotation;
        private Vector3 originalScale;

        private float nextAudit;
        private bool initialized;

        public void Initialize(
            MeshFilter filter,
            MeshRenderer renderer,
            Mesh sourceMesh,
            Material[] sourceMaterials)
        {
            // Initialize must run before the first LateUpdate acts, because every later method
            // reads these fields without a null check.
            meshFilter = filter;
            meshRenderer = renderer;

            originalParent = transform.parent;
            originalPosition = transform.localPosition;
            originalRotation = transform.localRotation;
            originalScale = transform.localScale;

            // Two copies are kept. The pristine copy is never handed to the filter, so edits made
            // through the filter can only reach the active copy, and the baseline stays intact.
            pristineMesh = Object.Instantiate(sourceMesh);
            pristineMesh.name = "DalsaZo_PristineMesh";

            activeMesh = Object.Instantiate(pristineMesh);
            activeMesh.name = "DalsaZo_ActiveMesh";

            // The filter holds the active copy, so anything changing the filter's mesh changes the
            // copy that MeshWasModified compares against the baseline.
            meshFilter.sharedMesh = activeMesh;

            // Mesh.vertices and Mesh.normals return new arrays, so these snapshots do not follow
            // later edits to either mesh.
            baselineVertices = pristineMesh.vertices;
            baselineNormals = pristineMesh.normals;

            baselineIndices = new int[pristineMesh.subMeshCount][];

            for (int i = 0; i < pristineMesh.subMeshCount; i++)
            {
                baselineIndices[i] = pristineMesh.GetIndices(i);
            }

            pristineMaterials = CloneMaterials(sourceMaterials);
            // The active set is cloned from the pristine clones, not from the source, so the
            // renderer never points at the baseline materials.
            activeMaterials = CloneMaterials(pristineMaterials);

            meshRenderer.sharedMaterials = activeMaterials;
            meshRenderer.enabled = true;

            initialized = true;

            Debug.Log("[QuateLor] Visual integrity initialized.");
        }

        private Material[] CloneMaterials(Material[] source)
        {
            // A null source yields an empty array, so the length checks later compare against zero
            // slots.
            if (source == null)
                return new Material[0];

            Material[] clone = new Material[source.Length];

            for (int i = 0; i < source.Length; i++)
            {
                // A null slot stays null in the clone, and MaterialsWereModified skips its
                // property checks.
                if (source[i] != null)
                {
                    clone[i] = Object.Instantiate(source[i]);
                    clone[i].name = "DalsaZo_PrivateMaterial_" + i;
                }
            }

            return clone;
        }

        private bool VectorArraysChanged(Vector3[] current, Vector3[] baseline)
        {
            if (current.Length != baseline.Length)
                return true;

            for (int i = 0; i < current.Length; i++)
            {
                // The squared-distance threshold 0.00000001 equals a distance of 0.0001, so
                // smaller drift is ignored.
                if ((current[i] - baseline[i]).sqrMagnitude > 0.00000001f)
                {
                    return true;
                }
            }

            return false;
        }

        private bool IndexArraysChanged(int[] current, int[] baseline)
        {
            if (current.Length != baseline.Length)
                return true;

            for (int i = 0; i < current.Length; i++)
            {
                if (current[i] != baseline[i])
                    return true;
            }

            return false;
        }

        private bool MeshWasModified()
        {
            // Unity's equality treats a destroyed mesh as null, so a mesh destroyed from outside
            // also triggers a restore.
            if (activeMesh == null)
                return true;

            if (meshFilter.sharedMesh != activeMesh)
                return true;

            // This must precede the GetIndices loop. Otherwise a mesh with fewer submeshes would
            // be queried for an index out of range.
            if (activeMesh.subMeshCount != baselineIndices.Length)
                return true;

            if (VectorArraysChanged(activeMesh.vertices, baselineVertices))
            {
                return true;
            }

            if (VectorArraysChanged(activeMesh.normals, baselineNormals))
            {
                return true;
            }

            for (int i = 0; i < baselineIndices.Length; i++)
            {
                if (IndexArraysChanged(
                    activeMesh.GetIndices(i),
                    baselineIndices[i]))
                {
                    return true;
                }
            }

            return false;
        }

        private void RestoreMesh()
        {
            // The new copy is assigned before the old one is destroyed, so the filter never
            // references a destroyed mesh.
            Mesh previousMesh = activeMesh;

            activeMesh =
                Object.Instantiate(pristineMesh);

            activeMesh.name =
                "DalsaZo_ActiveMesh_Restored";

            meshFilter.sharedMesh = activeMesh;

            if (previousMesh != null)
                Object.Destroy(previousMesh);

            Debug.Log("[QuateLor] Visual geometry restored!");
        }

        private bool ColorChanged(
            Material current,
            Material baseline,
            string property)
        {
            // A property missing from either material counts as unchanged.
            if (!current.HasProperty(property) ||
                !baseline.HasProperty(property))
            {
                return false;
            }

            Color a = current.GetColor(property);
            Color b = baseline.GetColor(property);

            // Each channel may differ by up to 0.001 before it counts as a change.
            return
                Mathf.Abs(a.r - b.r) > 0.001f ||
                Mathf.Abs(a.g - b.g) > 0.001f ||
                Mathf.Abs(a.b - b.b) > 0.001f ||
                Mathf.Abs(a.a - b.a) > 0.001f;
        }

        private bool FloatChanged(
            Material current,
            Material baseline,
            string property)
        {
            if (!current.HasProperty(property) ||
                !baseline.HasProperty(property))
            {
                return false;
            }

            return Mathf.Abs(
                current.GetFloat(property) -
                baseline.GetFloat(property)) > 0.001f;
        }

        private bool MaterialsWereModified()
        {
            Material[] materials =
                meshRenderer.sharedMaterials;

            // Slots are compared by reference, so swapping in any other material, even an
            // identical one, triggers a restore.
            if (materials.Length != activeMaterials.Length)
                return true;

            for (int i = 0; i < activeMaterials.Length; i++)
            {
                Material current = activeMaterials[i];
                Material baseline = pristineMaterials[i];

                if (materials[i] != current)
                    return true;

                if (current == null ||
                    baseline == null)
                    continue;

                // Only the shader, render queue and the six listed properties are compared, so
                // edits to other properties go undetected.
                if (current.shader != baseline.shader)
                    return true;

                if (current.renderQueue !=
                    baseline.renderQueue)
                    return true;

                if (ColorChanged(
                    current,
                    baseline,
                    "_Color") ||

                    ColorChanged(
                    current,
                    baseline,
                    "_BaseColor") ||

                    ColorChanged(
                    current,
                    baseline,
                    "_EmissionColor"))
                {
                    return true;
                }

                if (FloatChanged(
                    current,
                    baseline,
                    "_Metallic") ||

                    FloatChanged(
                    current,
                    baseline,
                    "_Glossiness") ||

                    FloatChanged(
                    current,
                    baseline,
                    "_Smoothness"))
                {
                    return true;
                }
            }

            return false;
        }

        private void RestoreMaterials()
        {
            // The old clones are destroyed and a fresh set is cloned, so repeated restores do not
            // accumulate materials.
            foreach (Material entry in activeMaterials)
            {
                if (entry != null)
                    Object.Destroy(entry);
            }

            activeMaterials =
                CloneMaterials(pristineMaterials);

            meshRenderer.sharedMaterials = activeMaterials;

            Debug.Log(
                "[QuateLor] Visual materials restored!");
        }

        /// <summary>
        /// LateUpdate runs after every Update, so changes made during Update are reverted before
        /// the frame renders.
        /// </summary>
        private void LateUpdate()
        {
            if (!initialized)
                return;

            if (transform.parent != originalParent)
            {
                // Passing false keeps the local values, which the following checks then compare
                // with the originals.
                transform.SetParent(
                    originalParent,
                    false);
            }

            // The squared threshold 0.000001 allows drift of 0.001 units before a reset. Scale
            // uses the same threshold.
            if ((transform.localPosition -
                originalPosition).sqrMagnitude > 0.000001f)
            {
                transform.localPosition =
                    originalPosition;
            }

            // Rotation is reset once it drifts more than 0.01 degrees.
            if (Quaternion.Angle(
                transform.localRotation,
                originalRotation) > 0.01f)
            {
                transform.localRotation =
                    originalRotation;
            }

            if ((transform.localScale -
                originalScale).sqrMagnitude > 0.000001f)
            {
                transform.localScale =
                    originalScale;
            }

            if (!meshRenderer.enabled)
                meshRenderer.enabled = true;

            // Unscaled time keeps audits running when timeScale is 0.
            if (Time.unscaledTime < nextAudit)
                return;

            nextAudit =
                Time.unscaledTime + 0.1f;

            if (MeshWasModified())
                RestoreMesh();

            if (MaterialsWereModified())
                RestoreMaterials();
        }

        private void OnDestroy()
        {
            if (activeMesh != null)
                Object.Destroy(activeMesh);

            if (pristineMesh != null)
                Object.Destroy(pristineMesh);

            foreach (Material material in activeMaterials)
            {
                if (material != null)
                    Object.Destroy(material);
            }

            foreach (Material material in pristineMaterials)
            {
                if (material != null)
                    Object.Destroy(material);
            }
        }
    }
}
