// Engine stand-in (UnityEngine, UnityEngine.Audio): clips, sources, the listener and a plain mixer. A plain stand-in, not the engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioType { UNKNOWN, OGGVORBIS }

    public static class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
    }

    /// <summary>Sample data, interleaved by channel. A clip whose data was never set is silent (no buffer kept).</summary>
    public sealed class AudioClip : Object
    {
        private float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

        public bool SetData(float[] data, int offsetSamples)
        {
            this.data ??= new float[samples * channels];
            int at = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - at);
            if (n > 0) Array.Copy(data, 0, this.data, at, n);
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels, n = this.data == null ? 0 : Math.Min(data.Length, this.data.Length - at);
            Array.Clear(data);
            if (n > 0) Array.Copy(this.data, at, data, 0, n);
            return true;
        }

        /// <summary>The sample of channel ch at position t seconds (0 past the end).</summary>
        internal float At(float t, int ch, bool loop)
        {
            if (data == null || samples == 0 || t < 0f) return 0f;
            int frame = (int)(t * frequency);
            if (loop) frame %= samples;
            return frame < samples ? data[frame * channels + ch % channels] : 0f;
        }
    }

    /// <summary>
    /// Knows what it plays: isPlaying holds until the clip's length has passed by Time.time (unless
    /// it loops); one-shots are recorded in OneShots. Pitch changes no timing.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        static AudioSource() { Engine.AfterFrame += AudioMix.Frame; }

        private bool playing;
        private float start, offset;
        internal readonly List<(AudioClip clip, float volume, float start)> active = new();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Every clip passed to PlayOneShot, in order.</summary>
        public readonly List<AudioClip> OneShots = new();
        public AudioClip LastOneShot => OneShots.Count > 0 ? OneShots[OneShots.Count - 1] : null;

        public bool isPlaying => playing && clip != null && (loop || Position < clip.length);
        private float Position => playing ? offset + Time.time - start : offset;

        /// <summary>Playback position in seconds; setting it seeks (also before Play).</summary>
        public float time
        {
            get => clip == null ? 0f : loop && clip.length > 0f ? Position % clip.length : Mathf.Min(Position, clip.length);
            set { offset = value; start = Time.time; }
        }

        public void Play()
        {
            if (playing) offset = 0f;
            start = Time.time;
            playing = true;
        }

        public void Stop() { playing = false; offset = 0f; }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            OneShots.Add(clip);
            Prune();
            active.Add((clip, volumeScale, Time.time));
        }

        /// <summary>Forgets one-shots that ended before this frame.</summary>
        internal void Prune() => active.RemoveAll(o => Time.time - o.start > o.clip.length + Time.deltaTime);

        /// <summary>Plays the clip from a temporary object at the point, removed once the clip ends.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource s = go.AddComponent<AudioSource>();
            s.clip = clip; s.volume = volume; s.spatialBlend = 1f;
            s.Play();
            AudioMix.Temporary.Add(s);
        }
    }

    public sealed class AudioListener : Behaviour { }

    /// <summary>
    /// After each frame, mixes what the sources played during it (clip samples times volume, no
    /// distance) into interleaved stereo at AudioSettings.outputSampleRate and hands the block to
    /// OnAudioFilterRead(float[], int) of behaviours on each listener's object.
    /// </summary>
    internal static class AudioMix
    {
        internal static readonly List<AudioSource> Temporary = new();

        internal static void Frame()
        {
            for (int i = Temporary.Count - 1; i >= 0; i--)
                if (Temporary[i] == null || !Temporary[i].isPlaying)
                {
                    if (Temporary[i] != null) Object.Destroy(Temporary[i].gameObject);
                    Temporary.RemoveAt(i);
                }
            AudioListener[] listeners = Object.FindObjectsOfType<AudioListener>();
            int rate = AudioSettings.outputSampleRate, n = (int)(Time.deltaTime * rate);
            if (listeners.Length == 0 || n <= 0) return;
            float span = (float)n / rate;
            var mix = new float[n * 2];
            foreach (AudioSource s in Object.FindObjectsOfType<AudioSource>())
            {
                if (s.isPlaying) Add(mix, rate, s.clip, s.time - span, s.volume, s.loop);
                s.Prune();
                foreach (var o in s.active) Add(mix, rate, o.clip, Time.time - o.start - span, s.volume * o.volume, false);
            }
            foreach (AudioListener l in listeners)
                foreach (MonoBehaviour b in l.GetComponents<MonoBehaviour>())
                    b.GetType().GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.Invoke(b, new object[] { mix.Clone(), 2 });
        }

        private static void Add(float[] mix, int rate, AudioClip clip, float from, float gain, bool loop)
        {
            for (int i = 0; i < mix.Length; i++)
                mix[i] += gain * clip.At(from + (float)(i / 2) / rate, i % 2, loop);
        }
    }
}
