// Stand-in for the Unity engine's player: MonoBehaviour messages and coroutines, the yield
// instructions, Instantiate's copy, end-of-frame destruction, and the frame step (EngineLoop.Step)
// that a host or a test calls in place of the native player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.LowLevel;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool onEnabled;
        [NonSerialized] internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine coroutine = new Coroutine { owner = this, routine = routine };
            Engine.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Engine.coroutines)
                if (c.owner == (object)this)
                    c.done = true;
        }

        internal override void EnabledChanged()
        {
            if (enabled)
                Engine.Activate(this);
            else if (onEnabled)
            {
                onEnabled = false;
                Engine.Send(this, "OnDisable");
            }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object wait;
        internal int frame;
        internal bool done;

        internal bool Ready
        {
            get
            {
                if (wait is CustomYieldInstruction custom)
                    return !custom.keepWaiting;
                if (wait is AsyncOperation operation)
                    return operation.isDone;
                if (wait is Coroutine inner)
                    return inner.done;
                return true;
            }
        }

        internal void Step()
        {
            frame = Time.frameCount;
            try
            {
                if (routine.MoveNext())
                    wait = routine.Current;
                else
                    done = true;
            }
            catch (Exception e)
            {
                done = true;
                Debug.LogException(e);
            }
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting { get { return Time.realtimeSinceStartup < until; } }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    /// <summary>
    /// The frame step of the stand-in player. Each Step moves time by FrameTime unscaled seconds,
    /// holds the given keys down for that frame, runs the current PlayerLoop, then OnGUI, then the
    /// end-of-frame destruction.
    /// </summary>
    public static class EngineLoop
    {
        public const float FrameTime = 0.05f;

        public static void Step(params KeyCode[] keysDown)
        {
            Time.Advance(FrameTime);
            Input.down.Clear();
            Input.down.UnionWith(keysDown);

            Engine.Run(LowLevel.PlayerLoop.current);

            GUI.drawn.Clear();
            // OnGUI is sent once per frame here, unlike Unity, which sends it once per GUI event,
            // so at least a layout call and a repaint call each frame.
            Engine.RunBehaviours("OnGUI", false);
            Engine.EndOfFrame();
        }

        public static void Step(int frames)
        {
            for (int i = 0; i < frames; i++)
                Step();
        }
    }

    internal static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, float>> doomed = new List<KeyValuePair<Object, float>>();
        static readonly List<MonoBehaviour> pending = new List<MonoBehaviour>();
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> messages =
            new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
        static int batchDepth;

        // ---------- messages ----------

        internal static object Send(MonoBehaviour target, string message)
        {
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(target.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = key.Key; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                messages[key] = method;
            }
            if (method == null)
                return null;
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        /// <summary>Awake once, then OnEnable, for a behaviour whose object is active.</summary>
        internal static void Activate(MonoBehaviour behaviour)
        {
            if (batchDepth > 0)
            {
                pending.Add(behaviour);
                return;
            }
            if (behaviour.destroyed || !behaviour.gameObject.activeInHierarchy)
                return;
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                behaviours.Add(behaviour);
                Send(behaviour, "Awake");
            }
            if (behaviour.enabled && !behaviour.onEnabled && !behaviour.destroyed &&
                behaviour.gameObject.activeInHierarchy)
            {
                behaviour.onEnabled = true;
                Send(behaviour, "OnEnable");
            }
        }

        static void Deactivate(MonoBehaviour behaviour)
        {
            if (behaviour.onEnabled)
            {
                behaviour.onEnabled = false;
                Send(behaviour, "OnDisable");
            }
            behaviour.StopAllCoroutines();
        }

        /// <summary>Tells the behaviours below go that their object became active or inactive.</summary>
        internal static void Propagate(GameObject go, bool active)
        {
            foreach (MonoBehaviour behaviour in go.components.OfType<MonoBehaviour>().ToArray())
            {
                if (active)
                    Activate(behaviour);
                else
                    Deactivate(behaviour);
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.m_Active)
                    Propagate(child.gameObject, active);
            }
        }

        /// <summary>Holds Awake and OnEnable back until a scene or a copy is whole.</summary>
        internal static void BeginBatch() { batchDepth++; }

        internal static void EndBatch()
        {
            if (--batchDepth > 0)
                return;
            MonoBehaviour[] ready = pending.ToArray();
            pending.Clear();
            foreach (MonoBehaviour behaviour in ready)
                Activate(behaviour);
        }

        // ---------- frame ----------

        internal static void Run(PlayerLoopSystem system)
        {
            if (system.type == typeof(PlayerLoop.FixedUpdate) && Time.timeScale <= 0f)
                return;
            // FixedUpdate runs exactly once per Step whenever timeScale is above zero, unlike
            // Unity, which runs it zero or more times per frame to keep to fixedDeltaTime.
            if (system.type == typeof(PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate))
                RunBehaviours("FixedUpdate", true);
            else if (system.type == typeof(PlayerLoop.Update.ScriptRunBehaviourUpdate))
                RunBehaviours("Update", true);
            else if (system.type == typeof(PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate))
                RunCoroutines();
            else if (system.type == typeof(PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate))
                RunBehaviours("LateUpdate", true);

            system.updateDelegate?.Invoke();
            if (system.subSystemList != null)
                foreach (PlayerLoopSystem sub in system.subSystemList)
                    Run(sub);
        }

        internal static void RunBehaviours(string message, bool start)
        {
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (behaviour.destroyed || !behaviour.isActiveAndEnabled)
                    continue;
                if (start && !behaviour.started)
                {
                    behaviour.started = true;
                    if (Send(behaviour, "Start") is IEnumerator routine)
                        behaviour.StartCoroutine(routine);
                    if (!behaviour.isActiveAndEnabled)
                        continue;
                }
                Send(behaviour, message);
            }
        }

        static void RunCoroutines()
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (!coroutine.done && !coroutine.owner.destroyed &&
                    coroutine.frame != Time.frameCount && coroutine.Ready)
                {
                    coroutine.Step();
                }
            }
            coroutines.RemoveAll(c => c.done || c.owner.destroyed);
        }

        // ---------- destruction ----------

        internal static void ScheduleDestroy(Object target, float delay)
        {
            if (target != null)
                doomed.Add(new KeyValuePair<Object, float>(target, Time.time + delay));
        }

        internal static void EndOfFrame()
        {
            KeyValuePair<Object, float>[] due = doomed.Where(d => d.Value <= Time.time).ToArray();
            doomed.RemoveAll(d => d.Value <= Time.time);
            foreach (KeyValuePair<Object, float> entry in due)
                DestroyNow(entry.Key);
            behaviours.RemoveAll(b => b.destroyed);
        }

        internal static void DestroyNow(Object target)
        {
            if (target == null)
                return;
            if (target is GameObject go)
            {
                Transform t = go.transform;
                if (t.m_Parent != null)
                    t.m_Parent.children.Remove(t);
                else if (go.sceneData != null)
                    go.sceneData.roots.Remove(go);
                DestroyTree(go);
            }
            else if (target is Component component)
            {
                // Destroying a Transform is skipped without a message here, unlike Unity, which
                // logs an error instead.
                if (component is Transform)
                    return;
                Retire(component);
                component.gameObject.components.Remove(component);
            }
            else
                Retire(target);
        }

        static void DestroyTree(GameObject go)
        {
            foreach (Component component in go.components.ToArray())
                Retire(component);
            foreach (Transform child in go.transform.children.ToArray())
                DestroyTree(child.gameObject);
            Retire(go);
        }

        static void Retire(Object target)
        {
            if (target.destroyed)
                return;
            if (target is MonoBehaviour behaviour)
            {
                Deactivate(behaviour);
                if (behaviour.awoken)
                    Send(behaviour, "OnDestroy");
            }
            target.destroyed = true;
            Object.live.Remove(target.GetInstanceID());
        }

        // ---------- Instantiate ----------

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            if (!(original is GameObject source))
            {
                Object asset = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, asset, map);
                asset.name = original.name + "(Clone)";
                return asset;
            }

            BeginBatch();
            try
            {
                GameObject root = CloneTree(source, map);
                foreach (KeyValuePair<Object, Object> pair in map)
                    if (pair.Key is Component)
                        CopyFields(pair.Key, pair.Value, map);
                root.name = source.name + "(Clone)";
                if (parent == null)
                    SceneManager.MoveRoot(root, SceneManager.Active);
                else
                {
                    root.transform.m_Parent = parent;
                    parent.children.Add(root.transform);
                    if (worldPositionStays)
                    {
                        root.transform.m_LocalPosition = parent.InverseTransformPoint(source.transform.position);
                        root.transform.m_LocalRotation = Quaternion.Inverse(parent.rotation) * source.transform.rotation;
                    }
                }
                foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
                    Activate(behaviour);
                return root;
            }
            finally
            {
                EndBatch();
            }
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name, source.transform is RectTransform);
            copy.m_Active = source.m_Active;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components.Skip(1))
            {
                Component c = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(c);
                map[component] = c;
            }
            foreach (Transform child in source.transform.children)
            {
                Transform childCopy = CloneTree(child.gameObject, map).transform;
                childCopy.m_Parent = copy.transform;
                copy.transform.children.Add(childCopy);
            }
            return copy;
        }

        /// <summary>
        /// Copies what Unity serializes: public and [SerializeField] fields, and the engine's own
        /// component state. References into the copied hierarchy point at the copies.
        /// </summary>
        static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsNotSerialized)
                        continue;
                    if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false) &&
                        field.DeclaringType.Assembly != typeof(Engine).Assembly)
                    {
                        continue;
                    }
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType))
                        continue;
                    object value = CopyValue(field.GetValue(source), map);
                    if (value != Unserialized)
                        field.SetValue(target, value);
                }
            }
        }

        static readonly object Unserialized = new object();

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value == null)
                return null;
            if (value is Object reference)
                return map.TryGetValue(reference, out Object copy) ? copy : reference;
            Type type = value.GetType();
            if (type.IsValueType || value is string)
                return value;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                    copy.Add(CopyValue(item, map));
                return copy;
            }
            if (type.IsSerializable && type.Assembly != typeof(object).Assembly)
            {
                object copy = Activator.CreateInstance(type, true);
                CopyFields(value, copy, map);
                return copy;
            }
            return Unserialized;
        }
    }
}
