// Stand-in for the Unity engine's audio and web requests (UnityEngine.AudioModule,
// UnityWebRequestModule, UnityWebRequestAudioModule). Nothing sounds: an AudioSource records what it
// was asked to play. A file:// request for a WAV reads the file and gives a clip of its real length;
// whatever it cannot read or decode fails as a failed request.
using System;
using System.IO;
using System.Text;
using UnityEngine.Networking;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public class AudioClip : Object
    {
        public int frequency { get; internal set; }
        public int channels { get; internal set; }
        public int samples { get; internal set; }
        public float length { get { return frequency == 0 ? 0f : (float)samples / frequency; } }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public bool ignoreListenerPause { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// isPlaying stays true after the clip would have ended, unlike Unity, where it turns false
        /// once a non-looping clip finishes.
        /// </summary>
        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        readonly string uri;
        readonly AudioType audioType;
        internal AudioClip clip;

        internal UnityWebRequest(string uri, AudioType audioType)
        {
            this.uri = uri;
            this.audioType = audioType;
        }

        public bool isNetworkError { get; private set; }
        public bool isHttpError { get { return false; } }
        public string error { get; private set; }

        /// <summary>
        /// Reads and decodes at once, so the operation returned is already done, unlike Unity,
        /// which finishes the request over later frames.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                byte[] data = File.ReadAllBytes(new Uri(uri).LocalPath);
                clip = audioType == AudioType.WAV ? ReadWav(data) : null;
                if (clip == null)
                    Fail("Unable to decode the audio data");
            }
            catch (Exception e)
            {
                Fail(e.Message);
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        void Fail(string message)
        {
            isNetworkError = true;
            error = message;
        }

        /// <summary>Reads the fmt and data chunks of a RIFF WAVE file.</summary>
        static AudioClip ReadWav(byte[] data)
        {
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" ||
                Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
            {
                return null;
            }
            int channels = 0, rate = 0, bits = 0;
            for (int at = 12; at + 8 <= data.Length;)
            {
                string id = Encoding.ASCII.GetString(data, at, 4);
                int size = BitConverter.ToInt32(data, at + 4);
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(data, at + 10);
                    rate = BitConverter.ToInt32(data, at + 12);
                    bits = BitConverter.ToInt16(data, at + 22);
                }
                else if (id == "data" && channels > 0 && bits > 0)
                {
                    return new AudioClip { channels = channels, frequency = rate, samples = size / (channels * bits / 8) };
                }
                at += 8 + size + (size & 1);
            }
            return null;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, audioType);
        }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) { return www.clip; }
    }
}
