// Plain stand-in for the Unity engine: AudioClip (keeps its samples), AudioSource and AudioListener.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        float[] data = Array.Empty<float>();
        int m_Samples, m_Channels = 1, m_Frequency = 44100;

        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
        /// <summary>
        /// loadState is fixed at Loaded and LoadAudioData only returns true here, while Unity
        /// reports and performs real loading.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip clip = new AudioClip { name = name };
            // Length and channels are clamped to at least 0 and 1 here, where Unity rejects such
            // values. stream is ignored, and samples always live in memory.
            clip.m_Samples = Math.Max(0, lengthSamples);
            clip.m_Channels = Math.Max(1, channels);
            clip.m_Frequency = frequency;
            clip.data = new float[clip.m_Samples * clip.m_Channels];
            return clip;
        }

        public bool LoadAudioData() => true;

        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null || offsetSamples < 0) return false;
            int at = offsetSamples * m_Channels;
            Array.Copy(values, 0, data, Math.Min(at, data.Length), Math.Max(0, Math.Min(values.Length, data.Length - at)));
            return true;
        }

        public bool GetData(float[] values, int offsetSamples)
        {
            if (values == null || offsetSamples < 0) return false;
            int at = offsetSamples * m_Channels;
            Array.Copy(data, Math.Min(at, data.Length), values, 0, Math.Max(0, Math.Min(values.Length, data.Length - at)));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, mute, bypassReverbZones, playOnAwake = true;
        public float volume = 1f, spatialBlend, dopplerLevel = 1f;
        public int priority = 128;
        [NonSerialized] bool playing;
        [NonSerialized] float startedAt;

        /// <summary>From Play until Stop, or until a clip that does not loop has run its length
        /// in unscaled time.</summary>
        public bool isPlaying => playing && clip != null && (loop || Time.unscaledTime - startedAt < clip.length);

        internal override void OnAttached()
        {
            if (playOnAwake && clip != null && gameObject.activeInHierarchy && !gameObject.IsAsset) Play();
        }

        public void Play()
        {
            playing = true;
            startedAt = Time.unscaledTime;
        }

        public void Stop() => playing = false;
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;

        internal static void ResetStatics() => volume = 1f;
    }
}
