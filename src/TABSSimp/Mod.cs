using System.Linq;
using Landfall.TABS;
using UnityEngine;

namespace QuateLor.TABSSimp
{
    /// <summary>
    /// Base class of a mod's content. Factions and units made here are registered in the game's
    /// content database, so the unit picker shows them.
    /// </summary>
    public class Mod
    {
        public static bool DEV_MODE;

        private static GameObject pool;

        /// <summary>
        /// A new faction with no units.
        /// </summary>
        public static ModFaction CreateFaction(string name)
        {
            Faction faction = ScriptableObject.CreateInstance<Faction>();
            faction.name = name;
            faction.Entity.Name = name;
            ContentDatabase.AddFaction(faction);
            return new ModFaction(faction);
        }

        /// <summary>
        /// Any loaded sprite of that name, the game's or one imported from the mod's package.
        /// </summary>
        public static Sprite GetIcon(string name)
        {
            return Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s.name == name);
        }

        /// <summary>
        /// Null when the mod's package has no model of that name.
        /// </summary>
        public static ModModel GetModel(string name)
        {
            GameObject model = Utilities.GetModel(name);
            return model == null ? null : new ModModel(model);
        }

        /// <summary>
        /// The copy is kept under a hidden pool object that is inactive and survives scene loads, so
        /// the copy never runs or shows by itself.
        /// </summary>
        public static GameObject CloneAndPoolObject(GameObject original)
        {
            if (pool == null)
            {
                pool = new GameObject("TABSSimp_Pool");
                pool.SetActive(false);
                pool.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(pool);
            }

            return Object.Instantiate(original, pool.transform, false);
        }
    }
}
