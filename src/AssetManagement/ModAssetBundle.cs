/*
 * Serializable containers for mod content: models as raw mesh arrays, and sprites and audio as
 * encoded bytes.
 */
using System;
using UnityEngine;

namespace QuateLor.AssetManagement
{
    [Serializable]
    public sealed class ModAssetBundle
    {
        public ModelAsset[] models;
        public SpriteAsset[] sprites;
        public AudioAsset[] audios;
    }

    [Serializable]
    public sealed class ModelAsset
    {
        public string name;
        public Vector3[] vertices;
        public Vector3[] normals;
        public Vector2[] textures;
        public Color[] materials;
        public int[][] submeshes;
    }

    [Serializable]
    public sealed class SpriteAsset
    {
        public string name;
        public byte[] data;

        public SpriteAsset(string name, byte[] data)
        {
            this.name = name;
            this.data = data;
        }
    }

    [Serializable]
    public sealed class AudioAsset
    {
        /// <summary>
        /// DalsaZoAudioAssetLoader uses this as the lookup key, and its file-name part as the
        /// cached file's name.
        /// </summary>
        public string name;
        /// <summary>
        /// The file extension with its dot, such as ".wav".
        /// </summary>
        public string extension;
        public byte[] data;
    }
}
