// Stand-in for the Unity engine (UnityEngine.Networking): a file URI request that decodes audio.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>
    /// SendWebRequest finishes the whole load and decode before it returns, and the operation it
    /// gives is already done. In Unity the request runs in the background, and result stays
    /// InProgress until it ends.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly AudioType m_audioType;
        bool m_sent;
        internal AudioClip m_clip;

        internal UnityWebRequest(string url, AudioType audioType) { this.url = url; m_audioType = audioType; }

        public string url { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its URL cannot be changed");
            m_sent = true;
            Run();
            return new UnityWebRequestAsyncOperation();
        }

        void Run()
        {
            string path;
            try
            {
                Uri uri = new Uri(url);
                // Only file URIs are served here. Unity also fetches http and https URLs, which
                // this stub reports as a ConnectionError.
                if (!uri.IsFile) { Fail(Result.ConnectionError, "Cannot connect to destination host: only file:// URIs are supported (" + url + ")"); return; }
                path = uri.LocalPath;
            }
            catch (Exception) { Fail(Result.ConnectionError, "Cannot resolve destination host: malformed URL (" + url + ")"); return; }
            if (!File.Exists(path)) { Fail(Result.ConnectionError, "Cannot connect to destination host: file not found (" + path + ")"); return; }
            byte[] bytes;
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception e) { Fail(Result.ConnectionError, "Cannot connect to destination host: " + e.Message); return; }
            try
            {
                m_clip = AudioDecoder.Decode(bytes, m_audioType, Path.GetFileNameWithoutExtension(path));
                result = Result.Success;
            }
            catch (Exception e) { Fail(Result.DataProcessingError, e.Message); }
        }

        void Fail(Result r, string message) { result = r; error = message; }

        /// <summary>
        /// Dispose does nothing in this stub. In Unity it frees the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation() { isDone = true; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public sealed class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null) throw new ArgumentNullException(nameof(www));
            return www.result == UnityWebRequest.Result.Success ? www.m_clip : null;
        }
    }

    static class AudioDecoder
    {
        public static AudioClip Decode(byte[] bytes, AudioType type, string name)
        {
            float[] data; int channels, rate;
            if (type == AudioType.WAV) DecodeWav(bytes, out data, out channels, out rate);
            else if (type == AudioType.MPEG) DecodeMp3(bytes, out data, out channels, out rate);
            else DecodeOgg(bytes, out data, out channels, out rate);
            if (channels <= 0 || rate <= 0) throw new InvalidDataException("Invalid channel count or sample rate");
            int frames = data.Length / channels;
            if (frames == 0) throw new InvalidDataException("The audio data holds no samples");
            AudioClip clip = AudioClip.Create(name, frames, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        static void DecodeWav(byte[] b, out float[] data, out int channels, out int rate)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("Not a RIFF/WAVE file");
            int format = -1, bits = 0, align = 0; channels = 0; rate = 0;
            long pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, (int)pos, 4);
                long size = BitConverter.ToUInt32(b, (int)pos + 4);
                long body = pos + 8;
                size = Math.Min(size, b.Length - body);
                if (id == "fmt ")
                {
                    if (size < 16) throw new InvalidDataException("WAV fmt chunk too short");
                    format = BitConverter.ToUInt16(b, (int)body);
                    channels = BitConverter.ToUInt16(b, (int)body + 2);
                    rate = (int)BitConverter.ToUInt32(b, (int)body + 4);
                    align = BitConverter.ToUInt16(b, (int)body + 12);
                    bits = BitConverter.ToUInt16(b, (int)body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, (int)body + 24);
                }
                else if (id == "data")
                {
                    if (format < 0) throw new InvalidDataException("WAV data chunk before fmt chunk");
                    if (channels <= 0 || (format != 1 && format != 3) || (format == 3 && bits != 32) || (format == 1 && bits != 8 && bits != 16 && bits != 24 && bits != 32))
                        throw new InvalidDataException("Unsupported WAV encoding (format " + format + ", " + bits + " bits)");
                    int bps = bits / 8;
                    if (align < bps * channels) align = bps * channels;
                    long frames = size / align;
                    data = new float[frames * channels];
                    for (long f = 0; f < frames; f++)
                        for (int c = 0; c < channels; c++)
                        {
                            int o = (int)(body + f * align + c * bps);
                            float v;
                            if (format == 3) v = BitConverter.ToSingle(b, o);
                            else if (bits == 8) v = (b[o] - 128) / 128f;
                            else if (bits == 16) v = BitConverter.ToInt16(b, o) / 32768f;
                            else if (bits == 24) v = ((b[o] | (b[o + 1] << 8) | (b[o + 2] << 16)) << 8 >> 8) / 8388608f;
                            else v = BitConverter.ToInt32(b, o) / 2147483648f;
                            data[f * channels + c] = v;
                        }
                    return;
                }
                pos = body + size + (size & 1);
            }
            throw new InvalidDataException(format < 0 ? "WAV file has no fmt chunk" : "WAV file has no data chunk");
        }

        static float[] ReadAll(Func<float[], int, int, int> read, int channels)
        {
            float[] all = new float[1 << 16];
            int len = 0, n;
            while ((n = read(all, len, Math.Min(4096 * Math.Max(1, channels), all.Length - len))) > 0)
                if ((len += n) == all.Length) Array.Resize(ref all, all.Length * 2);
            Array.Resize(ref all, len);
            return all;
        }

        static void DecodeMp3(byte[] b, out float[] data, out int channels, out int rate)
        {
            string magic = b.Length >= 4 ? Encoding.ASCII.GetString(b, 0, 4) : "";
            if (magic == "RIFF" || magic == "OggS") throw new InvalidDataException("Not an MPEG audio stream (found a " + magic + " header)");
            using (var mp = new NLayer.MpegFile(new MemoryStream(b)))
            {
                channels = mp.Channels; rate = mp.SampleRate;
                data = ReadAll(mp.ReadSamples, channels);
            }
        }

        static void DecodeOgg(byte[] b, out float[] data, out int channels, out int rate)
        {
            using (var vr = new NVorbis.VorbisReader(new MemoryStream(b), true))
            {
                channels = vr.Channels; rate = vr.SampleRate;
                data = ReadAll(vr.ReadSamples, channels);
            }
        }
    }
}
