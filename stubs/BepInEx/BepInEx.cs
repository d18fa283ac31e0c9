// Stand-in for the BepInEx mod loader's plug-in API (BepInEx.dll): the plug-in base class and its
// attribute. Loading is the host's part: it creates the plug-in's component as the loader does.
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
    }

    /// <summary>
    /// Empty here, unlike BepInEx's class, which also gives the plug-in its Logger and Config.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour { }
}
