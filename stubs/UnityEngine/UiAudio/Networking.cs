// Engine stand-in (UnityEngine.Networking): web requests for local file:// audio, Ogg Vorbis decoded through NVorbis. A plain stand-in, not the engine.
using System;
using System.Collections.Generic;
using System.IO;
using NVorbis;

namespace UnityEngine.Networking
{
    /// <summary>A request for a local file:// url, read at once when sent.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string url;
        internal AudioClip clip;
        public Result result { get; private set; }
        public string error { get; private set; }

        internal UnityWebRequest(string url) { this.url = url; }

        /// <summary>Reads the file and decodes the clip; the returned operation is already done.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                string path = new Uri(url).LocalPath;
                clip = Decode(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path));
                result = clip != null ? Result.Success : Result.DataProcessingError;
                if (clip == null) error = "Not an Ogg Vorbis stream: " + path;
            }
            catch (Exception e) { result = Result.ConnectionError; error = e.Message; }
            return new UnityWebRequestAsyncOperation();
        }

        /// <summary>A clip holding every decoded sample of the file; null when it is not Ogg Vorbis.</summary>
        private static AudioClip Decode(byte[] data, string name)
        {
            var samples = new List<float>();
            int channels, rate;
            try
            {
                using var reader = new VorbisReader(new MemoryStream(data), true);
                channels = reader.Channels; rate = reader.SampleRate;
                var buffer = new float[4096 * channels];
                for (int n; (n = reader.ReadSamples(buffer, 0, buffer.Length)) > 0;) samples.AddRange(new ArraySegment<float>(buffer, 0, n));
            }
            catch (Exception) { return null; }
            AudioClip clip = AudioClip.Create(name, samples.Count / channels, channels, rate, false);
            clip.SetData(samples.ToArray(), 0);
            return clip;
        }

        public void Dispose() { }
    }

    /// <summary>Yielded by coroutines; done at once.</summary>
    public sealed class UnityWebRequestAsyncOperation : CustomYieldInstruction
    {
        public bool isDone => true;
        public override bool keepWaiting => !isDone;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public sealed class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
