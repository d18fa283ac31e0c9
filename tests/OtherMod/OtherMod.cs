// Another mod, as the tests play one: it meddles with objects, keeps a persistent object, blocks
// spawns with a Harmony prefix and removes patches.
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace OtherMod
{
    public class OtherModBehaviour : MonoBehaviour { }

    public static class Meddler
    {
        public static void Move(Transform target, Vector3 position) { target.position = position; }
        public static void Disable(Behaviour target) { target.enabled = false; }
        public static void KeepAcrossScenes(GameObject target) { Object.DontDestroyOnLoad(target); }
    }

    public static class SpawnBlocker
    {
        public const string Id = "othermod.spawnblocker";

        static bool Prefix() { return false; }

        public static void Install()
        {
            new Harmony(Id).Patch(AccessTools.Method(typeof(UnitBlueprint), "Spawn"), new HarmonyMethod(typeof(SpawnBlocker), nameof(Prefix)));
        }

        public static void RemoveOwn() { new Harmony(Id).UnpatchAll(Id); }
        public static void RemoveAll() { new Harmony(Id).UnpatchAll(); }
    }
}
