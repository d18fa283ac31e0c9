// Stand-in for the Unity engine's scenes (UnityEngine.SceneManagement) and player loop
// (UnityEngine.LowLevel, UnityEngine.PlayerLoop). A scene holds root objects; loading one destroys the
// objects of the scenes loaded before, all but those in "DontDestroyOnLoad", builds the new one from
// the stand-in's build settings (AddToBuild, filled by the game) and raises sceneLoaded.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        internal int handle;
        internal string name;
        internal bool loaded = true;
        internal readonly List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene
    {
        readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        internal SceneData Data { get { return SceneManager.Find(m_Handle); } }
        public int handle { get { return m_Handle; } }
        public string name { get { return Data?.name; } }
        public bool isLoaded { get { return Data != null && Data.loaded; } }
        public bool IsValid() { return Data != null; }
        public GameObject[] GetRootGameObjects() { return Data.roots.ToArray(); }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        static int lastHandle;
        static readonly Dictionary<int, SceneData> scenes = new Dictionary<int, SceneData>();
        static readonly Dictionary<string, Action> build = new Dictionary<string, Action>();
        static SceneData active, persistent;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static SceneData Active { get { return active ?? (active = NewScene("Init")); } }
        internal static SceneData Persistent { get { return persistent ?? (persistent = NewScene("DontDestroyOnLoad")); } }

        internal static SceneData Find(int handle)
        {
            scenes.TryGetValue(handle, out SceneData data);
            return data;
        }

        static SceneData NewScene(string name)
        {
            SceneData data = new SceneData { handle = ++lastHandle, name = name };
            scenes.Add(data.handle, data);
            return data;
        }

        internal static void MoveRoot(GameObject go, SceneData scene)
        {
            go.sceneData?.roots.Remove(go);
            go.sceneData = scene;
            scene.roots.Add(go);
        }

        public static Scene GetActiveScene() { return new Scene(Active.handle); }

        public static Scene GetSceneByName(string name)
        {
            SceneData data = scenes.Values.FirstOrDefault(s => s.name == name);
            return new Scene(data != null ? data.handle : 0);
        }

        public static Scene CreateScene(string sceneName) { return new Scene(NewScene(sceneName).handle); }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null || !scene.IsValid())
                throw new ArgumentException("Only root GameObjects can be moved to a loaded scene.");
            MoveRoot(go, scene.Data);
        }

        /// <summary>The stand-in's build settings: what loading the named scene builds.</summary>
        public static void AddToBuild(string sceneName, Action content) { build[sceneName] = content; }

        public static void LoadScene(string sceneName)
        {
            if (!build.TryGetValue(sceneName, out Action content))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            foreach (SceneData old in scenes.Values.Where(s => s != persistent).ToArray())
            {
                foreach (GameObject root in old.roots.ToArray())
                    Engine.DestroyNow(root);
                old.loaded = false;
                scenes.Remove(old.handle);
            }
            active = NewScene(sceneName);
            Engine.BeginBatch();
            try
            {
                content();
            }
            finally
            {
                Engine.EndBatch();
            }
            sceneLoaded?.Invoke(new Scene(active.handle), LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        internal static PlayerLoopSystem current = GetDefaultPlayerLoop();

        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            return new PlayerLoopSystem
            {
                subSystemList = new[]
                {
                    Group(typeof(UnityEngine.PlayerLoop.FixedUpdate), typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate)),
                    Group(typeof(UnityEngine.PlayerLoop.Update), typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate),
                        typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)),
                    Group(typeof(UnityEngine.PlayerLoop.PreLateUpdate), typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate))
                }
            };
        }

        static PlayerLoopSystem Group(Type type, params Type[] systems)
        {
            return new PlayerLoopSystem
            {
                type = type,
                subSystemList = systems.Select(t => new PlayerLoopSystem { type = t }).ToArray()
            };
        }

        public static PlayerLoopSystem GetCurrentPlayerLoop() { return current; }
        public static void SetPlayerLoop(PlayerLoopSystem loop) { current = loop; }
    }
}

namespace UnityEngine.PlayerLoop
{
    /// <summary>Runs only while time moves (timeScale above 0), once a frame.</summary>
    public struct FixedUpdate { public struct ScriptRunBehaviourFixedUpdate { } }

    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }
        /// <summary>Resumes the coroutines.</summary>
        public struct ScriptRunDelayedDynamicFrameRate { }
    }

    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
}

namespace Unity.Entities
{
    public struct Entity
    {
        public int Index;
        public int Version;
    }

    public abstract class ScriptBehaviourManager { }

    public abstract class ComponentSystem : ScriptBehaviourManager { }

    public class World
    {
        readonly Dictionary<Type, ScriptBehaviourManager> managers = new Dictionary<Type, ScriptBehaviourManager>();

        public World(string name) { Name = name; }

        public static World Active { get; set; }
        public string Name { get; private set; }

        public T GetOrCreateManager<T>() where T : ScriptBehaviourManager
        {
            if (!managers.TryGetValue(typeof(T), out ScriptBehaviourManager manager))
                managers[typeof(T)] = manager = (T)Activator.CreateInstance(typeof(T), true);
            return (T)manager;
        }

        public T GetExistingManager<T>() where T : ScriptBehaviourManager
        {
            managers.TryGetValue(typeof(T), out ScriptBehaviourManager manager);
            return (T)manager;
        }
    }
}
