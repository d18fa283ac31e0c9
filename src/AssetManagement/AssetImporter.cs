using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QuateLor.AssetManagement
{
    /// <summary>
    /// Loads the mod's one package, which ships inside this assembly, once. Models and sprites are
    /// then found by name, and sounds play through one persistent DalsaZoAudioAssetLoader.
    /// </summary>
    public static class AssetImporter
    {
        private const string PackageName = "QuateLor.assets";

        private static readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();
        private static GameObject modelRoot;
        private static DalsaZoAudioAssetLoader audioLoader;

        public static void Initialize()
        {
            if (modelRoot != null)
                return;

            ModAssetBundle bundle;
            using (Stream stream = typeof(AssetImporter).Assembly.GetManifestResourceStream(PackageName))
            {
                if (stream == null)
                {
                    Debug.LogError("[QuateLor] Asset package missing: " + PackageName);
                    return;
                }

                bundle = Read(new BinaryReader(stream));
            }

            // Models are kept under an inactive root that survives scene loads, so they stay out of
            // every scene and only their copies run.
            modelRoot = new GameObject("QuateLor_Models");
            modelRoot.SetActive(false);
            modelRoot.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(modelRoot);

            foreach (ModelAsset model in bundle.models ?? new ModelAsset[0])
                models[model.name] = BuildModel(model);

            foreach (SpriteAsset sprite in bundle.sprites ?? new SpriteAsset[0])
            {
                Texture2D texture = new Texture2D(2, 2);
                if (!texture.LoadImage(sprite.data))
                {
                    Debug.LogError("[QuateLor] Sprite could not be read: " + sprite.name);
                    continue;
                }

                Sprite icon = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
                icon.name = sprite.name;
            }

            GameObject audio = new GameObject("QuateLor_Audio");
            Object.DontDestroyOnLoad(audio);
            audioLoader = audio.AddComponent<DalsaZoAudioAssetLoader>();
            audioLoader.Initialize(bundle.audios);

            Debug.Log("[QuateLor] Asset package imported: " + models.Count + " models.");
        }

        public static GameObject GetModel(string name)
        {
            GameObject model;
            return models.TryGetValue(name, out model) ? model : null;
        }

        public static void PlayAudio(string name, bool loop)
        {
            if (audioLoader == null)
            {
                Debug.LogError("[QuateLor] Audio not available: " + name);
                return;
            }

            audioLoader.Play(name, loop);
        }

        /// <summary>
        /// One MeshFilter and one MeshRenderer on the model object itself, with a submesh and a
        /// material for each index array.
        /// </summary>
        private static GameObject BuildModel(ModelAsset asset)
        {
            int[][] submeshes = asset.submeshes ?? new int[0][];

            Mesh mesh = new Mesh();
            mesh.name = asset.name;
            mesh.vertices = asset.vertices ?? new Vector3[0];
            if (asset.normals != null)
                mesh.normals = asset.normals;
            if (asset.textures != null)
                mesh.uv = asset.textures;
            mesh.subMeshCount = submeshes.Length;

            Material[] materials = new Material[submeshes.Length];

            for (int i = 0; i < submeshes.Length; i++)
            {
                mesh.SetTriangles(submeshes[i], i);
                materials[i] = new Material(Shader.Find("Standard"));
                // A submesh without a colour of its own stays white.
                materials[i].color = asset.materials != null && i < asset.materials.Length
                    ? asset.materials[i]
                    : Color.white;
            }

            GameObject model = new GameObject(asset.name);
            model.transform.SetParent(modelRoot.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterials = materials;
            return model;
        }

        /// <summary>
        /// The package is little-endian: models, then sprites, then audios, each as a count followed
        /// by its entries. Strings are length-prefixed UTF-8, as BinaryWriter writes them.
        /// </summary>
        private static ModAssetBundle Read(BinaryReader reader)
        {
            ModAssetBundle bundle = new ModAssetBundle();

            bundle.models = ReadArray(reader, () => new ModelAsset
            {
                name = reader.ReadString(),
                vertices = ReadArray(reader, () => ReadVector3(reader)),
                normals = ReadArray(reader, () => ReadVector3(reader)),
                textures = ReadArray(reader, () => new Vector2(reader.ReadSingle(), reader.ReadSingle())),
                materials = ReadArray(reader, () => new Color(
                    reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle())),
                submeshes = ReadArray(reader, () => ReadArray(reader, reader.ReadInt32))
            });

            bundle.sprites = ReadArray(reader, () => new SpriteAsset(
                reader.ReadString(),
                reader.ReadBytes(reader.ReadInt32())));

            bundle.audios = ReadArray(reader, () => new AudioAsset
            {
                name = reader.ReadString(),
                extension = reader.ReadString(),
                data = reader.ReadBytes(reader.ReadInt32())
            });

            return bundle;
        }

        private static Vector3 ReadVector3(BinaryReader reader)
        {
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        private static T[] ReadArray<T>(BinaryReader reader, Func<T> read)
        {
            T[] items = new T[reader.ReadInt32()];
            for (int i = 0; i < items.Length; i++)
                items[i] = read();
            return items;
        }
    }
}
