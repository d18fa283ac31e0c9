/*
 * Turns audio assets held as byte arrays into playable AudioClips and plays them by name on one 2D
 * AudioSource. Initialize starts a coroutine that handles the assets one at a time: it writes each
 * to a file in the temporary cache, then reads it back through UnityWebRequestMultimedia as a file
 * URI. Each asset with a name ends up either in the clips dictionary or in the failed set. Play
 * may be called before loading finishes: it polls both collections until the name appears or 45
 * real-time seconds pass. Awake must run before any Play, because it creates the AudioSource.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace QuateLor.AssetManagement
{
    public class DalsaZoAudioAssetLoader : MonoBehaviour
    {
        /// <summary>
        /// Loaded clips keyed by asset name; a later asset with the same name replaces the earlier
        /// clip.
        /// </summary>
        private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Names that could not be loaded; PlayWhenReady stops waiting as soon as a name shows up
        /// here.
        /// </summary>
        private readonly HashSet<string> failed = new HashSet<string>();
        private AudioSource audioSource;

        private void Awake()
        {
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.loop = false;
            // A spatial blend of 0 makes playback fully 2D, so the listener's position does not
            // matter.
            audioSource.spatialBlend = 0f;
            audioSource.volume = 0.9f;
            // Keeps playback going while AudioListener.pause is set.
            audioSource.ignoreListenerPause = true;
        }

        public void Initialize(AudioAsset[] assets)
        {
            // A null array starts nothing; null elements are skipped later in LoadAll.
            if (assets == null)
                return;

            StartCoroutine(LoadAll(assets));
        }

        private AudioType GetAudioType(string extension)
        {
            // Expects the extension with its dot, so ".WAV" maps to WAV, while "wav" falls to
            // UNKNOWN.
            switch (extension.ToLowerInvariant())
            {
                case ".ogg": return AudioType.OGGVORBIS;
                case ".wav": return AudioType.WAV;
                case ".mp3": return AudioType.MPEG;
                default: return AudioType.UNKNOWN;
            }
        }

        private IEnumerator LoadAll(AudioAsset[] assets)
        {
            string cacheDirectory = Path.Combine(Application.temporaryCachePath, "QuateLorAudio");
            Directory.CreateDirectory(cacheDirectory);

            foreach (AudioAsset asset in assets)
            {
                // Nameless assets are not added to failed because there is no name to record, so a
                // Play for them would wait out the full timeout.
                if (asset == null ||
                    string.IsNullOrEmpty(asset.name))
                    continue;

                // Missing or empty data is marked failed so that waiting Play calls end at once.
                if (asset.data == null ||
                    asset.data.Length == 0)
                {
                    failed.Add(asset.name);
                    continue;
                }

                string extension = asset.extension.ToLowerInvariant();
                AudioType audioType = GetAudioType(extension);

                if (audioType == AudioType.UNKNOWN)
                {
                    Debug.LogWarning("[QuateLor] Unsupported audio type: " + asset.name);
                    failed.Add(asset.name);
                    continue;
                }

                // GetFileName drops directory parts, so the name "sfx/hit" with ".wav" gives
                // "hit.wav" inside the cache directory; a later asset that reduces to the same
                // file name rewrites that file only after the earlier one has been read.
                string safeName = Path.GetFileName(asset.name);
                string filePath = Path.Combine(cacheDirectory, safeName + extension);
                UnityWebRequest request = null;

                try
                {
                    File.WriteAllBytes(filePath, asset.data);

                    string uri = new Uri(filePath).AbsoluteUri;
                    request = UnityWebRequestMultimedia.GetAudioClip(uri, audioType);
                }
                catch (Exception ex)
                {
                    failed.Add(asset.name);
                    Debug.LogError("[QuateLor] Audio preparation exception: " + asset.name + " | " + ex);
                    continue;
                }

                // Disposes the request on every path out of this block, including each continue.
                using (request)
                {
                    // This yield stays outside the try blocks because C# does not allow yield
                    // return inside a try that has a catch clause.
                    yield return request.SendWebRequest();

                    if (request.isNetworkError || request.isHttpError)
                    {
                        Debug.LogError(
                            "[QuateLor] Audio load failed: " +
                            asset.name + " | " + request.error);

                        failed.Add(asset.name);
                        continue;
                    }

                    AudioClip clip = null;

                    try
                    {
                        // If this throws, the exception is logged and clip stays null, so the
                        // check below marks the asset failed.
                        clip = DownloadHandlerAudioClip.GetContent(request);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError(
                            "[QuateLor] Audio extraction exception: " +
                            asset.name + " | " + ex);
                    }

                    if (clip == null)
                    {
                        failed.Add(asset.name);
                        continue;
                    }

                    clip.name = asset.name;
                    clips[asset.name] = clip;

                    Debug.Log(
                        "[QuateLor] Audio loaded: " +
                        clip.name + " | Length: " + clip.length + " seconds");

                    clip = null;
                }
            }

            Debug.Log(
                "[QuateLor] Audio import completed. Loaded: " +
                clips.Count);
        }

        public void Play(string name, bool loop)
        {
            if (string.IsNullOrEmpty(name))
                return;

            StartCoroutine(PlayWhenReady(name, loop));
        }

        private IEnumerator PlayWhenReady(string name, bool loop)
        {
            // Uses real time, so the 45-second limit ignores Time.timeScale and pausing.
            float timeout = Time.realtimeSinceStartup + 45f;

            // Checked once per frame; the loop ends when the clip loads, the name is marked
            // failed, or the time runs out.
            while (!clips.ContainsKey(name) &&
                   !failed.Contains(name) &&
                   Time.realtimeSinceStartup < timeout)
            {
                yield return null;
            }

            // Reached after a failure, after the timeout, or for a name that was never in any
            // asset.
            if (!clips.TryGetValue(name, out AudioClip clip))
            {
                Debug.LogError("[QuateLor] Audio not available: " + name);
                yield break;
            }

            // Only one clip plays at a time, and loop is set again on each call.
            audioSource.Stop();
            audioSource.clip = clip;
            audioSource.loop = loop;
            audioSource.Play();

            Debug.Log("[QuateLor] Playing imported music: " + name);
        }

        public void Stop()
        {
            // The null check covers a Stop that arrives before Awake has created the source.
            if (audioSource != null)
                audioSource.Stop();
        }
    }
}
