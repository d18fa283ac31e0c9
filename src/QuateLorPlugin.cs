/*
 * BepInEx plugin entry point. Awake starts the runtime API guard, the respawn manager and the
 * asset importer, in that order, then constructs QuateLorMain. QuateLorMain applies every Harmony
 * patch in the assembly once and registers a faction with one unit. It then clones the unit's
 * base, adds this mod's components and the custom model as a child, and assigns the clone as the
 * unit's base. DalsaZoBaseProbe adds a second mesh visual to each spawned base one frame after it
 * starts.
 */
using BepInEx;
using QuateLor.AssetManagement;
using QuateLor.TABSSimp;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace QuateLor
{
    /// <summary>
    /// The BepInEx plugin ID, display name and version.
    /// </summary>
    [BepInPlugin("dalsazo.mythos", "DalsaZo Mythos", "0.2.0")]
    public class QuateLorPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // The API guard is set up before any other setup step.
            DalsaZoRuntimeApiGuard.Initialize();

            Debug.Log("[QuateLor] Starting DalsaZo Mythos!");

            DalsaZoSceneRespawnManager.Initialize(this);

            AssetImporter.Initialize();

            // The constructor does all the registration, and the instance is not kept.
            new QuateLorMain();
        }
    }

    public class QuateLorMain : Mod
    {
        /// <summary>
        /// Static, so the patches are applied only once even if QuateLorMain is constructed
        /// again. Patching twice would run every prefix and postfix twice.
        /// </summary>
        private static bool harmonyInstalled;

        public QuateLorMain()
        {
            Mod.DEV_MODE = false;

            // =========================
            // VICTORY SCREEN PATCH
            // =========================
            if (!harmonyInstalled)
            {
                var harmony =
                    new HarmonyLib.Harmony(
                        "QuateLor.VictoryScreen"
                    );

                // PatchAll with no arguments applies every HarmonyPatch class in the calling
                // assembly, which includes the escape menu, update service and DontDestroyOnLoad
                // patches shown here.
                harmony.PatchAll();

                harmonyInstalled = true;

                Debug.Log(
                    "[QuateLor] Victory patches installed!"
                );
            }

            // =========================
            // FACTION
            // =========================

            ModFaction faction =
                Mod.CreateFaction("DalsaZo Mythos");

            faction.Icon =
                Mod.GetIcon("Hillary");

            faction.Color("#D8422F", 0f);

            // =========================
            // UNIT
            // =========================

            ModUnit dalsaZo =
                faction.NewUnit("DalsaZo");

            // Health is positive infinity, so no finite amount of damage brings it to zero.
            dalsaZo.Health = float.PositiveInfinity;
            dalsaZo.Cost = 1000;

            dalsaZo.Icon =
                Mod.GetIcon("Teacher");

            dalsaZo.Size = 1.2f;
            dalsaZo.Mass = 20f;
            // =========================
            // MODEL
            // =========================

            ModModel customModel =
                Mod.GetModel("DalsaZo_Blockout8");

            // Returning here leaves the faction and unit already registered but still using the
            // game's original base.
            if (customModel == null)
            {
                Debug.LogError(
                    "[QuateLor] Custom model not found!"
                );

                return;
            }

            GameObject originalBase =
                dalsaZo.internalObject.UnitBase;

            if (originalBase == null)
            {
                Debug.LogError(
                    "[QuateLor] Original UnitBase is NULL!"
                );

                return;
            }

            // =========================
            // CUSTOM BASE
            // =========================

            GameObject dalsaZoBase =
                Mod.CloneAndPoolObject(originalBase);

            // The components go on the clone, so the original UnitBase stays unchanged.
            dalsaZoBase.AddComponent<DalsaZoBaseProbe>();
            dalsaZoBase.AddComponent<DalsaZoAttack>();
            dalsaZoBase.AddComponent<DalsaZoIndestructibleTag>();

            Debug.Log(
                "[QuateLor] BASE PREFAB: ActiveSelf="
                + dalsaZoBase.activeSelf
                + ", ActiveHierarchy="
                + dalsaZoBase.activeInHierarchy
                + ", Parent="
                + dalsaZoBase.transform.parent.name
            );

            // =========================
            // VISUAL
            // =========================

            GameObject dalsaZoVisual =
                Object.Instantiate(
                    customModel.internalObject,
                    dalsaZoBase.transform,
                    false
                );

            dalsaZoVisual.name = "DalsaZo_Visual";

            // The quaternion converts the model from Blender axes. The offset is rotated by the
            // same quaternion, so a position measured in Blender becomes the matching Unity local
            // position.
            dalsaZoVisual.transform.localRotation =
                Utilities.blenderToUnity;

            Vector3 blenderPosition =
                new Vector3(
                    0.03582494f,
                    -0.0435576f,
                    2.443953f
                );

            dalsaZoVisual.transform.localPosition =
                Utilities.blenderToUnity
                * blenderPosition;

            dalsaZoVisual.transform.localScale =
                Vector3.one;

            dalsaZoVisual.SetActive(true);

            MeshRenderer dalsaZoVisualRenderer =
                dalsaZoVisual.GetComponent<MeshRenderer>();

            Debug.Log(
                "[QuateLor] Visual position: "
                + dalsaZoVisual.transform.localPosition
            );

            Debug.Log(
                "[QuateLor] Visual bounds: "
                + (dalsaZoVisualRenderer != null
                    ? dalsaZoVisualRenderer.bounds.ToString()
                    : "none")
            );

            Debug.Log(
                "[QuateLor] Visual active: "
                + dalsaZoVisual.activeInHierarchy
            );

            dalsaZoVisual.SetActive(true);

            // The visibility component is given the custom visual's transform to work with.
            DalsaZoBaseVisibility visibility =
                dalsaZoBase.AddComponent<
                    DalsaZoBaseVisibility
                >();

            visibility.Initialize(
                dalsaZoVisual.transform
            );

            Debug.Log(
                "[QuateLor] Default body hidden!"
            );

            // =========================
            // DEBUG
            // =========================

            MeshFilter filter =
                dalsaZoVisual.GetComponent<MeshFilter>();

            MeshRenderer renderer =
                dalsaZoVisual.GetComponent<MeshRenderer>();

            // The cloned base is assigned only when the visual has both mesh components. Otherwise
            // the error is logged and the unit keeps its original base.
            if (
                filter == null
                || renderer == null
            )
            {
                Debug.LogError(
                    "[QuateLor] Visual has no MeshFilter or MeshRenderer!"
                );
            }
            else
            {
                Debug.Log(
                    "[QuateLor] Visual vertices: "
                    + filter.sharedMesh.vertexCount
                );

                // =========================
                // ASSIGN BASE
                // =========================

                ModBase dalsaZoModBase =
                    new ModBase(dalsaZoBase);

                dalsaZo.Base = dalsaZoModBase;
                // This runs after the new base is assigned, so the blueprint it receives already
                // refers to the cloned base.
                DalsaZoSceneRespawnManager.SetBlueprint(
                    dalsaZo.internalObject
                );

                // Logs whether the unit's internal base now refers to the clone.
                Debug.Log(
                    "[QuateLor] BLUEPRINT BASE MATCH: "
                    + (dalsaZo.internalObject.UnitBase == dalsaZoBase)
                );

                Debug.Log(
                    "[QuateLor] Custom UnitBase assigned!"
                );

                Debug.Log(
                    "[QuateLor] Custom visual added to UnitBase!"
                );
            }
        }
    }

    /// <summary>
    /// Adds a second visual from a copied mesh on each spawned base. Integrity is handled by
    /// DalsaZoVisualIntegrity.
    /// </summary>
    public class DalsaZoBaseProbe : MonoBehaviour
    {
        /// <summary>
        /// Guards against building the visual twice on the same instance.
        /// </summary>
        private bool visualCreated = false;

        /// <summary>
        /// Start runs as a coroutine that waits one frame before attaching the visual.
        /// </summary>
        private IEnumerator Start()
        {
            yield return null;
            AttachVisual();
        }

        private void AttachVisual()
        {
            if (visualCreated)
                return;
            // An existing child with this name counts as done, so a copy of a base that already
            // has the visual does not get a second one.
            if (transform.Find("DalsaZo_RuntimeVisual") != null)
            {
                visualCreated = true;
                return;
            }

            GameObject model =
                Utilities.GetModel("DalsaZo_Blockout8");

            if (model == null)
            {
                Debug.LogError(
                    "[QuateLor] Source model missing!"
                );
                return;
            }

            MeshFilter source =
                model.GetComponent<MeshFilter>();

            MeshRenderer sourceRenderer =
                model.GetComponent<MeshRenderer>();

            if (
                source == null
                || sourceRenderer == null
                || source.sharedMesh == null
            )
            {
                Debug.LogError(
                    "[QuateLor] Source mesh missing!"
                );
                return;
            }

            // A new object is built with its own MeshFilter and MeshRenderer. The source mesh and
            // materials are handed to the integrity component instead of being set directly.
            GameObject visual =
                new GameObject(
                    "DalsaZo_RuntimeVisual"
                );

            visual.transform.SetParent(
                transform,
                false
            );

            // The rotation and offset match the visual added in QuateLorMain, so the two visuals
            // overlap.
            visual.transform.localRotation =
                Utilities.blenderToUnity;

            Vector3 blenderPosition =
                new Vector3(
                    0.03582494f,
                    -0.0435576f,
                    2.443953f
                );

            visual.transform.localPosition =
                Utilities.blenderToUnity
                * blenderPosition;

            visual.transform.localScale =
                Vector3.one;

            MeshFilter copiedFilter =
                visual.AddComponent<MeshFilter>();

            MeshRenderer copiedRenderer =
                visual.AddComponent<MeshRenderer>();

            DalsaZoVisualIntegrity integrity =
                visual.AddComponent<
                    DalsaZoVisualIntegrity
                >();

            integrity.Initialize(
                copiedFilter,
                copiedRenderer,
                source.sharedMesh,
                sourceRenderer.sharedMaterials
            );

            visual.SetActive(true);

            // The flag is set only on success, but Start runs once, so a failed attempt is not
            // retried.
            visualCreated = true;

            Debug.Log(
                "[QuateLor] Isolated runtime visual created!"
            );
        }
    }
}
