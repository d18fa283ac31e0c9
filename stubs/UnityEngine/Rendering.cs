// Stand-in for the Unity engine's scene components and assets (UnityEngine.CoreModule, PhysicsModule,
// TerrainModule, ParticleSystemModule, UIModule, ImageConversionModule): meshes, materials, textures,
// sprites, renderers, cameras, lights, colliders and canvases. Nothing renders; each keeps the state
// that its callers set and read.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            // An unknown name makes a new shader here, unlike Unity, which returns null.
            if (!shaders.TryGetValue(name, out Shader shader))
                shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        List<string> m_Names = new List<string>();
        List<Color> m_Values = new List<Color>();

        Material() { }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

        public bool HasProperty(string name) { return m_Names.Contains(name); }

        public Color GetColor(string name)
        {
            int i = m_Names.IndexOf(name);
            return i < 0 ? default(Color) : m_Values[i];
        }

        public void SetColor(string name, Color value)
        {
            int i = m_Names.IndexOf(name);
            if (i < 0)
            {
                m_Names.Add(name);
                m_Values.Add(value);
            }
            else
                m_Values[i] = value;
        }

        /// <summary>
        /// Floats share the color slots and read the red channel, unlike Unity, which stores float
        /// properties apart.
        /// </summary>
        public float GetFloat(string name) { return GetColor(name).r; }
    }

    public class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector2[] m_UV = new Vector2[0];
        int[][] m_Indices = new int[0][];

        public Vector3[] vertices { get { return (Vector3[])m_Vertices.Clone(); } set { m_Vertices = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])m_Normals.Clone(); } set { m_Normals = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return (Vector2[])m_UV.Clone(); } set { m_UV = (Vector2[])value.Clone(); } }
        public int vertexCount { get { return m_Vertices.Length; } }

        public int subMeshCount
        {
            get { return m_Indices.Length; }
            set { Array.Resize(ref m_Indices, value); }
        }

        public int[] GetIndices(int submesh) { return (int[])(m_Indices[submesh] ?? new int[0]).Clone(); }
        public void SetTriangles(int[] triangles, int submesh) { m_Indices[submesh] = (int[])triangles.Clone(); }
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }
        public int height { get; private set; }

        /// <summary>Takes the size of a PNG; anything else is refused.</summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only PNG data is accepted here, while Unity also loads JPG.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature))
                return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // The pivot is dropped here, unlike Unity, which keeps it on the sprite.
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];

        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = (Material[])value.Clone(); }
        }

        /// <summary>The world box around the mesh beside this renderer.</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Vector3[] points = filter != null && filter.sharedMesh != null ? filter.sharedMesh.vertices : new Vector3[0];
                if (points.Length == 0)
                    return new Bounds(transform.position, Vector3.zero);
                Vector3 min = transform.TransformPoint(points[0]), max = min;
                foreach (Vector3 p in points)
                {
                    min = Vector3.Min(min, transform.TransformPoint(p));
                    max = Vector3.Max(max, transform.TransformPoint(p));
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera main
        {
            // No "MainCamera" tag is checked here, unlike Unity.
            get { return FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled); }
        }
    }

    public class AudioListener : Behaviour { }
    public class Light : Behaviour { }
    public class ReflectionProbe : Behaviour { }
    public class Terrain : Behaviour { }
    public class WindZone : Component { }
    public class LODGroup : Component { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class BoxCollider : Collider { }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class CanvasRenderer : Component { }
}
