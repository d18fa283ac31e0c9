using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QuateLor
{
    /// <summary>
    /// Owns the DalsaZo blueprint and the lifecycle of its units: the DalsaZo units of a scene that
    /// is left are spawned again in the next one, through the blueprint's own Spawn.
    /// </summary>
    internal static class DalsaZoSceneRespawnManager
    {
        private sealed class SpawnRecord
        {
            public Scene Scene;
            public Team Team;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        private static UnitBlueprint dalsaZoBlueprint;

        /// <summary>
        /// Keyed by the unit's instance id, so a unit that reports itself again is recorded once.
        /// </summary>
        private static readonly Dictionary<int, SpawnRecord> records = new Dictionary<int, SpawnRecord>();

        private static bool sceneHooked;

        /// <summary>
        /// The plugin outlives scene loads, so it carries the per-frame refresh of the spawn guard.
        /// </summary>
        public static void Initialize(MonoBehaviour plugin)
        {
            if (!sceneHooked)
            {
                sceneHooked = true;
                SceneManager.sceneLoaded += OnSceneLoaded;
            }

            plugin.StartCoroutine(RefreshSpawnGuard());
        }

        public static void SetBlueprint(UnitBlueprint blueprint)
        {
            dalsaZoBlueprint = blueprint;
        }

        public static bool IsDalsaZoBlueprint(UnitBlueprint blueprint)
        {
            return blueprint != null && blueprint == dalsaZoBlueprint;
        }

        public static void NotifyDalsaZoSpawned(Unit unit)
        {
            if (unit == null)
                return;

            Record(unit, unit.Team, unit.transform.position, unit.transform.rotation);
        }

        private static void Record(Unit unit, Team team, Vector3 position, Quaternion rotation)
        {
            records[unit.GetInstanceID()] = new SpawnRecord
            {
                Scene = unit.gameObject.scene,
                Team = team,
                Position = position,
                Rotation = rotation
            };
        }

        private static IEnumerator RefreshSpawnGuard()
        {
            while (true)
            {
                DalsaZoSpawnHarmonyGuard.Refresh();
                yield return null;
            }
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            List<KeyValuePair<int, SpawnRecord>> left = records
                .Where(r => !r.Value.Scene.isLoaded)
                .ToList();

            if (left.Count == 0 || dalsaZoBlueprint == null)
                return;

            DalsaZoSpawnHarmonyGuard.RefreshNow();

            foreach (KeyValuePair<int, SpawnRecord> entry in left)
            {
                records.Remove(entry.Key);

                SpawnRecord record = entry.Value;
                Unit unit;

                dalsaZoBlueprint.Spawn(
                    record.Position,
                    record.Rotation,
                    record.Team,
                    out unit,
                    1f,
                    false,
                    true,
                    0,
                    null);

                if (unit == null)
                    continue;

                Record(unit, record.Team, record.Position, record.Rotation);

                Debug.Log(
                    "[QuateLor] DalsaZo respawned in " + scene.name + " for " + record.Team + ".");
            }
        }
    }
}
