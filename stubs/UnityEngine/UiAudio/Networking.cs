// Engine stand-in (UnityEngine.Networking): web requests for local file:// audio. A plain stand-in, not the engine.
using System;
using System.IO;
using System.Text;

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
                clip = OggVorbisInfo.Read(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path));
                result = clip != null ? Result.Success : Result.DataProcessingError;
                if (clip == null) error = "Not an Ogg Vorbis stream: " + path;
            }
            catch (Exception e) { result = Result.ConnectionError; error = e.Message; }
            return new UnityWebRequestAsyncOperation();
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

    /// <summary>
    /// Builds a silent clip of the stream's true length: channels and rate from the Vorbis
    /// identification header on the first Ogg page, the length in samples from the last page's
    /// granule position. Samples are not decoded.
    /// </summary>
    internal static class OggVorbisInfo
    {
        internal static AudioClip Read(byte[] b, string name)
        {
            if (b.Length < 28 || !IsPage(b, 0)) return null;
            int p = 27 + b[26];
            if (p + 16 > b.Length || b[p] != 1 || Encoding.ASCII.GetString(b, p + 1, 6) != "vorbis") return null;
            int channels = b[p + 11], rate = BitConverter.ToInt32(b, p + 12);
            long granule = 0;
            for (int i = b.Length - 27; i >= 0 && granule <= 0; i--)
                if (IsPage(b, i)) granule = BitConverter.ToInt64(b, i + 6);
            if (channels <= 0 || rate <= 0) return null;
            return AudioClip.Create(name, (int)Math.Max(0L, granule), channels, rate, false);
        }

        private static bool IsPage(byte[] b, int i) => b[i] == 'O' && b[i + 1] == 'g' && b[i + 2] == 'g' && b[i + 3] == 'S';
    }
}
