using QuateLor.AssetManagement;
using UnityEngine;

namespace QuateLor.TABSSimp
{
    public static class Utilities
    {
        /// <summary>
        /// Turns Blender's Z-up axes into Unity's Y-up ones: a quarter turn back about X.
        /// </summary>
        public static readonly Quaternion blenderToUnity = Quaternion.Euler(-90f, 0f, 0f);

        /// <summary>
        /// The model imported from the mod's package, or null.
        /// </summary>
        public static GameObject GetModel(string name)
        {
            return AssetImporter.GetModel(name);
        }
    }
}
