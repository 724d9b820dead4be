// Stand-in for the Unity engine's audio (AudioSource, AudioClip, AudioLowPassFilter, AudioListener,
// AudioRolloffMode, UnityEngine.Audio.AudioMixerGroup). Nothing is heard: what plays, at what volume
// and with what filter is state the host reads. A playing source advances each frame (Engine.Step) and
// a non-looping one stops when its clip has played out (length / pitch).
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] m_data;
        int m_samples, m_channels, m_frequency;

        public float length { get { return m_frequency > 0 ? (float)m_samples / m_frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, m_samples = lengthSamples, m_channels = channels, m_frequency = frequency, m_data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_data, offsetSamples * m_channels, Math.Min(data.Length, m_data.Length - offsetSamples * m_channels));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioSource : Behaviour
    {
        internal static readonly List<AudioSource> s_all = new List<AudioSource>();
        float m_volume = 1f;

        public AudioClip clip { get; set; }
        public float volume { get { return m_volume; } set { m_volume = Mathf.Clamp01(value); } }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public bool bypassListenerEffects { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        float m_time;

        public void Play() { m_time = 0f; isPlaying = clip != null; }
        public void Stop() { isPlaying = false; m_time = 0f; }

        internal void Advance(float dt)
        {
            if (!isPlaying) return;
            m_time += dt * pitch;
            if (m_time >= clip.length)
            {
                if (loop) m_time -= clip.length; else Stop();
            }
        }

        /// <summary>The stand-in's: every source there is, for the host to read what plays.</summary>
        public static IList<AudioSource> All { get { return s_all.AsReadOnly(); } }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public sealed class AudioListener : Behaviour { }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
        /// <summary>The stand-in's: the game's mixer holds its groups; here the host names one.</summary>
        public AudioMixerGroup(string name) { this.name = name; }
    }
}
