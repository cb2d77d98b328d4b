// Stand-in for the Unity engine (UnityEngine.AudioClip, AudioSource, AudioListener): playback state over simulated time, no sound.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        int m_Samples, m_Frequency = 44100;

        internal AudioClip() { }

        // Seconds; a blank placeholder clip is 0 long.
        public float length { get { return m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, m_Samples = lengthSamples, m_Frequency = frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        bool m_Loop;
        [NonSerialized] bool m_Playing;   // an instantiated copy starts silent
        [NonSerialized] double m_Start;   // unscaled time the clip started, as audio ignores timeScale

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool mute { get; set; }

        // Turning loop off mid-play lets the current pass finish.
        public bool loop
        {
            get { return m_Loop; }
            set
            {
                if (m_Loop && !value && m_Playing && clip != null && clip.length > 0f)
                    m_Start = Time.unscaledTime - Elapsed % (clip.length / Math.Abs(pitch));
                m_Loop = value;
            }
        }

        double Elapsed { get { return Time.unscaledTime - m_Start; } }

        // False once the clip's length (at the current pitch) has played, unless it loops.
        public bool isPlaying
        {
            get
            {
                if (m_Playing && (clip == null || (!m_Loop && Elapsed * Math.Abs(pitch) >= clip.length))) m_Playing = false;
                return m_Playing;
            }
        }

        // As Unity does, a disabled source or one on an inactive object does not play.
        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            m_Playing = clip != null;
            m_Start = Time.unscaledTime;
        }

        public void Stop() { m_Playing = false; }
    }

    public class AudioListener : Behaviour { }
}
