// Stand-in for the engine's audio (UnityEngine AudioSource, AudioClip, AudioListener): data holders that keep the
// samples and what is played, timed by Time.time; no sound is made.
using System;

namespace UnityEngine.Audio
{
    // The plugin only imports this namespace.
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear = 1 }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        // lengthSamples counts frames (one sample per channel each); the buffer holds lengthSamples * channels floats.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length, channels and frequency of an AudioClip must be greater than 0.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[(long)lengthSamples * channels] };
        }
        public bool SetData(float[] source, int offsetSamples)
        {
            if (source == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels, n = Math.Min(source.Length, data.Length - start);
            Array.Copy(source, 0, data, start, n);
            return true;
        }
        public bool GetData(float[] target, int offsetSamples)
        {
            if (target == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels, n = Math.Min(target.Length, data.Length - start);
            // Reading past the clip's end stops at the end here and leaves the rest of target
            // unchanged, unlike Unity, whose GetData wraps around and reads the remaining samples
            // from the start of the clip.
            Array.Copy(data, start, target, 0, n);
            return true;
        }
    }

    public class AudioBehaviour : Behaviour { }

    public sealed class AudioListener : AudioBehaviour { }

    // Playback is kept as a start time on the Time.time clock; a non-looping clip ends when its length has elapsed.
    public sealed class AudioSource : AudioBehaviour
    {
        bool started, paused;
        float startedAt, pausedAt;
        public AudioClip clip { get; set; }
        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        float vol = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;

        /// <summary>
        /// A negative pitch advances playback like the same positive pitch here, unlike Unity,
        /// where a negative pitch plays the clip backwards.
        /// </summary>
        float Rate => Mathf.Abs(pitch);
        float Clock => paused ? pausedAt : Time.time;
        float Played => (Clock - startedAt) * Rate;
        bool Ended => !loop && (!clip || Played >= clip.length);

        public bool isPlaying => started && !paused && !Ended;
        public float time
        {
            get { if (!started || !clip || clip.length <= 0f) return offset; float t = Played; return loop ? t % clip.length : Mathf.Min(t, clip.length); }
            set { offset = Mathf.Max(0f, value); if (started) startedAt = Clock - offset / Math.Max(Rate, 1e-6f); }
        }
        float offset;

        public void Play() { started = true; paused = false; startedAt = Time.time - offset / Math.Max(Rate, 1e-6f); }
        public void Stop() { started = false; paused = false; offset = 0f; }
        public void Pause() { if (!isPlaying) return; paused = true; pausedAt = Time.time; }
        public void UnPause() { if (!paused) return; startedAt += Time.time - pausedAt; paused = false; }
        void OnEnable() { if (playOnAwake && clip) Play(); }
    }
}
