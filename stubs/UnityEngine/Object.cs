// Stand-in for the Unity engine's object model (UnityEngine.CoreModule): Object with Unity's null,
// GameObject, Component, Transform, Behaviour, MonoBehaviour and ScriptableObject, Instantiate's copy
// and Destroy. The frame loop that drives them is in Engine.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int lastId;
        internal static readonly SortedDictionary<int, Object> live = new SortedDictionary<int, Object>();

        [NonSerialized] readonly int id;
        [NonSerialized] internal bool destroyed;
        string m_Name = "";

        public Object()
        {
            id = ++lastId;
            live.Add(id, this);
        }

        public virtual string name { get { return m_Name; } set { m_Name = value; } }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return id; }
        public override string ToString() { return name; }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return id; }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x.destroyed;
            bool yNull = ReferenceEquals(y, null) || y.destroyed;
            if (xNull || yNull)
                return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public static implicit operator bool(Object exists) { return exists != null; }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Engine.Clone(original, null, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Engine.Clone(original, parent, worldPositionStays);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)Engine.Clone(original, null, false);
            // Only a GameObject original works here, because a component original throws on this
            // cast. Unity accepts a component and places the copy's transform.
            Transform t = ((GameObject)(Object)copy).transform;
            t.m_LocalPosition = position;
            t.m_LocalRotation = rotation;
            return copy;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Destroy(Object obj) { Engine.ScheduleDestroy(obj, 0f); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Destroy(Object obj, float t) { Engine.ScheduleDestroy(obj, t); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = (target as GameObject) ?? (target as Component)?.gameObject;
            if (go == null)
                return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects.");
                return;
            }
            SceneManagement.SceneManager.MoveRoot(go, SceneManagement.SceneManager.Persistent);
        }

        /// <summary>Components on active objects in loaded scenes, and other live objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Inactive GameObjects and non-scene objects such as materials are returned here,
            // unlike Unity, which leaves out assets and inactive objects.
            return live.Values.OfType<T>()
                .Where(o => !(o is Component c) || c.gameObject.activeInHierarchy)
                .ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // Awake and OnEnable are not called here, unlike Unity's CreateInstance.
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    public static class Resources
    {
        /// <summary>Every live object, inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.live.Values.OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool m_Active = true;
        [NonSerialized] internal SceneManagement.SceneData sceneData;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false)
        {
            SceneManagement.SceneManager.MoveRoot(this, SceneManagement.SceneManager.Active);
        }

        public GameObject(string name, params Type[] components)
            : this(name, components.Contains(typeof(RectTransform)))
        {
            SceneManagement.SceneManager.MoveRoot(this, SceneManagement.SceneManager.Active);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                    AddComponent(type);
            }
        }

        internal GameObject(string name, bool rectTransform)
        {
            this.name = name;
            Attach(rectTransform ? new RectTransform() : new Transform());
        }

        internal void Attach(Component component)
        {
            component.m_GameObject = this;
            components.Add(component);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return m_Active; } }

        public bool activeInHierarchy
        {
            get
            {
                return !destroyed && m_Active &&
                    (transform.m_Parent == null || transform.m_Parent.gameObject.activeInHierarchy);
            }
        }

        public SceneManagement.Scene scene
        {
            get
            {
                SceneManagement.SceneData data = transform.root.gameObject.sceneData;
                return new SceneManagement.Scene(data != null ? data.handle : 0);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetActive(bool value)
        {
            if (m_Active == value)
                return;
            bool was = activeInHierarchy;
            m_Active = value;
            if (was != activeInHierarchy)
                Engine.Propagate(this, !was);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
                Engine.Activate(behaviour);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T found)
                    return found;
            return default(T);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children.ToArray())
                Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                // Inactive ancestors are searched too, unlike Unity, whose default finds
                // components only on active objects.
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject.transform; } }
        public override string name { get { return m_GameObject.name; } set { m_GameObject.name = value; } }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(); }
    }

    public class Transform : Component
    {
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        internal Transform() { }

        public Transform parent { get { return m_Parent; } }
        public Transform root { get { return m_Parent == null ? this : m_Parent.root; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public Vector3 localPosition
        {
            get { return m_LocalPosition; }
            [MethodImpl(MethodImplOptions.NoInlining)] set { m_LocalPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return m_LocalRotation; }
            [MethodImpl(MethodImplOptions.NoInlining)] set { m_LocalRotation = value; }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            [MethodImpl(MethodImplOptions.NoInlining)] set { m_LocalScale = value; }
        }

        public Vector3 position
        {
            get { return m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition); }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        internal Vector3 lossyScale
        {
            get { return m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public Vector3 TransformPoint(Vector3 point)
        {
            return position + rotation * Vector3.Scale(lossyScale, point);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 s = lossyScale;
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null)
                    return null;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
                if (t == parent)
                    return true;
            return false;
        }

        public void SetAsLastSibling()
        {
            // A root object's order in its scene is left as is here, unlike Unity, which moves it
            // to the end.
            if (m_Parent != null)
            {
                m_Parent.children.Remove(this);
                m_Parent.children.Add(this);
            }
        }

        public void SetParent(Transform parent) { SetParent(parent, true); }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            SceneManagement.SceneData scene = root.gameObject.sceneData;

            if (m_Parent != null)
                m_Parent.children.Remove(this);
            else if (gameObject.sceneData != null)
                gameObject.sceneData.roots.Remove(gameObject);
            gameObject.sceneData = null;
            m_Parent = parent;

            if (parent != null)
                parent.children.Add(this);
            else if (scene != null)
                SceneManagement.SceneManager.MoveRoot(gameObject, scene);

            // World scale is not kept here, while Unity also adjusts local scale when
            // worldPositionStays is true.
            if (worldPositionStays)
            {
                m_LocalPosition = parent == null ? worldPosition : parent.InverseTransformPoint(worldPosition);
                m_LocalRotation = parent == null ? worldRotation : Quaternion.Inverse(parent.rotation) * worldRotation;
            }

            if (wasActive != gameObject.activeInHierarchy)
                Engine.Propagate(gameObject, !wasActive);
        }
    }

    public class RectTransform : Transform
    {
        internal RectTransform() { }
        /// <summary>
        /// These are independent stored values here. In Unity, sizeDelta, anchoredPosition and the
        /// offsets derive from one another, and pivot starts at the center.
        /// </summary>
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                EnabledChanged();
            }
        }

        public bool isActiveAndEnabled { get { return m_Enabled && gameObject.activeInHierarchy; } }

        internal virtual void EnabledChanged() { }
    }
}
