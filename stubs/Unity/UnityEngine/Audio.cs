// Stands in for Unity (audio: AudioClip, AudioSource, AudioListener; nothing is heard).
using System;

namespace UnityEngine
{
    /// <summary>A sound asset: a name and a length; holds no samples.</summary>
    public class AudioClip : Object
    {
        /// <summary>Length in seconds (0 for a placeholder loaded from Resources).</summary>
        public float length { get; private set; }

        /// <summary>A clip of lengthSamples samples at frequency Hz (the length follows; no data is kept).</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (frequency <= 0)
            {
                throw new ArgumentException("AudioClip.Create: frequency must be positive.");
            }
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    /// <summary>
    /// Plays a clip in Unity. Here it keeps its settings, and "plays" on the unscaled clock: a
    /// non-looping source stops by itself once the clip's length has run (at once for a clip of
    /// length 0), so voice pools and playlists move on as in Unity.
    /// </summary>
    public class AudioSource : Behaviour
    {
        private bool playing;
        private float startedAt;
        private float startOffset;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }

        /// <summary>Whether the clip is still running.</summary>
        public bool isPlaying
        {
            get
            {
                if (!playing || clip == null)
                {
                    return false;
                }
                if (!loop && Elapsed() >= clip.length)
                {
                    playing = false;
                }
                return playing;
            }
        }

        /// <summary>Playback position in seconds (wraps when looping).</summary>
        public float time
        {
            get
            {
                if (!playing || clip == null)
                {
                    return startOffset;
                }
                float t = Elapsed();
                if (loop)
                {
                    return clip.length > 0f ? t % clip.length : 0f;
                }
                return Math.Min(t, clip.length);
            }
            set
            {
                startOffset = Math.Max(0f, value);
                startedAt = Time.unscaledTime;
            }
        }

        /// <summary>Starts the clip from the current time position (nothing without a clip).</summary>
        public void Play()
        {
            if (clip == null)
            {
                return;
            }
            playing = true;
            startedAt = Time.unscaledTime;
        }

        /// <summary>Stops and rewinds.</summary>
        public void Stop()
        {
            playing = false;
            startOffset = 0f;
        }

        private float Elapsed() => startOffset + (Time.unscaledTime - startedAt) * Math.Abs(pitch);
    }

    /// <summary>The ear of the scene: the global volume and pause.</summary>
    public class AudioListener : Behaviour
    {
        /// <summary>Master volume 0..1.</summary>
        public static float volume { get; set; } = 1f;

        /// <summary>Whether all audio is paused.</summary>
        public static bool pause { get; set; }
    }
}
