// Stand-in for Unity's audio (AudioSource, AudioClip, AudioListener, AudioMixerGroup, AnimationCurve) and the
// UnityWebRequest audio loading path. Sources hold their settings; Play/Pause/Stop move a play clock (real time,
// Time.unscaledTime) so a non-looping source stops being isPlaying when its clip has run out. No sound is made.
// Loading: only local files (file:// URIs), read at once in SendWebRequest. WAV (PCM 8/16/24/32-bit, float 32) is decoded
// into samples. MP3 and Ogg Vorbis are not decoded: their clips get the channel count, rate and length read from the
// frame/page headers, with silent sample data. Any other scheme or an unreadable file ends in an error result.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioVelocityUpdateMode { Auto, Fixed, Dynamic }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
        public float time { get; set; }
        public float value { get; set; }
    }

    public sealed class AnimationCurve
    {
        Keyframe[] k;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => (Keyframe[])k.Clone(); set { k = (Keyframe[])(value ?? new Keyframe[0]).Clone(); Array.Sort(k, (a, b) => a.time.CompareTo(b.time)); } }
        public int length => k.Length;
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;
    }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; internal set; } = AudioDataLoadState.Loaded;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0 || frequency <= 0 || lengthSamples < 0) throw new ArgumentException("Invalid clip format");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[(long)lengthSamples * channels] };
        }
        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null) return false;
            Array.Copy(values, 0, data, (long)offsetSamples * channels, Math.Min(values.Length, data.Length - (long)offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            if (values == null) return false;
            Array.Copy(data, (long)offsetSamples * channels, values, 0, Math.Min(values.Length, data.Length - (long)offsetSamples * channels));
            return true;
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }

    public sealed class AudioSource : Behaviour
    {
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>
        {
            [AudioSourceCurveType.CustomRolloff] = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)),
            [AudioSourceCurveType.SpatialBlend] = new AnimationCurve(new Keyframe(0f, 0f)),
            [AudioSourceCurveType.Spread] = new AnimationCurve(new Keyframe(0f, 0f)),
            [AudioSourceCurveType.ReverbZoneMix] = new AnimationCurve(new Keyframe(0f, 1f)),
        };
        bool started, paused;
        float playStart, pausedAt;

        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public bool spatialize { get; set; }
        public bool spatializePostEffects { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        AudioRolloffMode rolloff;
        public AudioRolloffMode rolloffMode { get => rolloff; set => rolloff = value; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }

        // Seconds into the clip (pitch taken as the playback rate; a looping clip wraps).
        float time
        {
            get
            {
                if (!started) return 0f;
                float t = ((paused ? pausedAt : Time.unscaledTime) - playStart) * Mathf.Abs(pitch);
                float len = clip == null ? 0f : clip.length;
                return len <= 0f ? t : loop ? t % len : Mathf.Min(t, len);
            }
        }
        public bool isPlaying => started && !paused && (loop || clip == null || clip.length <= 0f || time < clip.length);

        public void Play() { started = true; paused = false; playStart = Time.unscaledTime; }
        public void Stop() { started = false; paused = false; }
        public void Pause() { if (started && !paused) { paused = true; pausedAt = Time.unscaledTime; } }
        public void UnPause() { if (paused) { paused = false; playStart += Time.unscaledTime - pausedAt; } }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.TryGetValue(type, out var c) ? new AnimationCurve(c.keys) : null;
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            curves[type] = curve;
            if (type == AudioSourceCurveType.CustomRolloff) rolloff = AudioRolloffMode.Custom;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        internal readonly string uri;
        internal readonly AudioType type;
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { this.uri = uri; type = audioType; }
        public bool compressed { get; set; }
        public bool streamAudio { get; set; }
        internal AudioClip audioClip;
        public static AudioClip GetContent(UnityWebRequest www) => (www?.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        readonly string url;
        public UnityWebRequest(string url, string method) { this.url = url; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool isDone { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        bool aborted, disposed;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            try { Load(); result = Result.Success; }
            catch (Exception e) { result = e is IOException || e is UnauthorizedAccessException || e is NotSupportedException ? Result.ConnectionError : Result.DataProcessingError; error = e.Message; }
            isDone = true;
            return new UnityWebRequestAsyncOperation { isDone = true };
        }
        void Load()
        {
            if (aborted) throw new IOException("Request aborted");
            var uri = new Uri(url);
            if (!uri.IsFile) throw new NotSupportedException("Only file:// URIs can be loaded here");
            byte[] bytes = File.ReadAllBytes(uri.LocalPath);
            if (downloadHandler is DownloadHandlerAudioClip audio)
            {
                var clip = AudioDecoding.Decode(bytes, audio.type);
                clip.name = Path.GetFileNameWithoutExtension(uri.LocalPath);
                audio.audioClip = clip;
            }
        }
        public void Abort() { if (!isDone) { aborted = true; isDone = true; result = Result.ConnectionError; error = "Request aborted"; } }
        public void Dispose() { disposed = true; downloadHandler?.Dispose(); }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }

    static class AudioDecoding
    {
        public static AudioClip Decode(byte[] b, AudioType type)
        {
            switch (type)
            {
                case AudioType.WAV: return Wav(b);
                case AudioType.MPEG: return Mp3(b);
                case AudioType.OGGVORBIS: return Ogg(b);
                default: throw new InvalidDataException("Unsupported audio type " + type);
            }
        }

        static AudioClip Wav(byte[] b)
        {
            if (b.Length < 12 || Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE") throw new InvalidDataException("Not a RIFF/WAVE file");
            int format = 0, channels = 0, rate = 0, bits = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Tag(b, pos); int size = BitConverter.ToInt32(b, pos + 4); int body = pos + 8;
                if (size < 0 || body + size > b.Length) size = b.Length - body;
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(b, body); channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4); bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    if (channels <= 0 || rate <= 0 || bits == 0) throw new InvalidDataException("WAV data before its format");
                    int width = bits / 8, frames = size / (width * channels);
                    var clip = AudioClip.Create("", frames, channels, rate, false);
                    var samples = new float[frames * channels];
                    for (int i = 0; i < samples.Length; i++)
                    {
                        int p = body + i * width;
                        samples[i] = format == 3 && bits == 32 ? BitConverter.ToSingle(b, p)
                            : format != 1 ? throw new InvalidDataException("WAV format " + format + " is not PCM")
                            : bits == 8 ? (b[p] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(b, p) / 32768f
                            : bits == 24 ? ((b[p] | b[p + 1] << 8 | (sbyte)b[p + 2] << 16)) / 8388608f
                            : bits == 32 ? BitConverter.ToInt32(b, p) / 2147483648f
                            : throw new InvalidDataException("WAV sample width " + bits);
                    }
                    clip.SetData(samples, 0);
                    return clip;
                }
                pos = body + size + (size & 1);
            }
            throw new InvalidDataException("WAV file has no data");
        }

        static readonly int[][] Mp3Rates = { new[] { 11025, 12000, 8000 }, null, new[] { 22050, 24000, 16000 }, new[] { 44100, 48000, 32000 } };
        static readonly int[] Mpeg1Layer3 = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
        static readonly int[] Mpeg1Layer2 = { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 };
        static readonly int[] Mpeg1Layer1 = { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 };
        static readonly int[] Mpeg2Layer1 = { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 };
        static readonly int[] Mpeg2Layer23 = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };

        // Walks the MPEG audio frames, adding up their sample counts.
        static AudioClip Mp3(byte[] b)
        {
            int pos = 0;
            if (b.Length > 10 && Tag(b, 0).StartsWith("ID3", StringComparison.Ordinal))
                pos = 10 + (b[6] << 21 | b[7] << 14 | b[8] << 7 | b[9]) + ((b[5] & 0x10) != 0 ? 10 : 0);
            long samples = 0; int rate = 0, channels = 0, frames = 0;
            while (pos + 4 <= b.Length)
            {
                int h = b[pos] << 24 | b[pos + 1] << 16 | b[pos + 2] << 8 | b[pos + 3];
                int version = (h >> 19) & 3, layer = (h >> 17) & 3, bitIndex = (h >> 12) & 15, rateIndex = (h >> 10) & 3, padding = (h >> 9) & 1;
                if ((h & unchecked((int)0xFFE00000)) != unchecked((int)0xFFE00000) || version == 1 || layer == 0 || bitIndex == 0 || bitIndex == 15 || rateIndex == 3) { pos++; continue; }
                bool v1 = version == 3;
                int sr = Mp3Rates[version][rateIndex];
                int kbps = (layer == 3 ? (v1 ? Mpeg1Layer1 : Mpeg2Layer1) : layer == 2 ? (v1 ? Mpeg1Layer2 : Mpeg2Layer23) : (v1 ? Mpeg1Layer3 : Mpeg2Layer23))[bitIndex];
                int perFrame = layer == 3 ? 384 : layer == 2 || v1 ? 1152 : 576;
                int size = layer == 3 ? (12 * kbps * 1000 / sr + padding) * 4 : perFrame / 8 * kbps * 1000 / sr + padding;
                if (size < 4) { pos++; continue; }
                if (frames == 0) { rate = sr; channels = ((h >> 6) & 3) == 3 ? 1 : 2; }
                samples += perFrame; frames++; pos += size;
            }
            if (frames == 0) throw new InvalidDataException("No MPEG audio frame found");
            return AudioClip.Create("", (int)Math.Min(samples, int.MaxValue), channels, rate, false);
        }

        // Reads the Vorbis identification header and the last page's granule position.
        static AudioClip Ogg(byte[] b)
        {
            if (b.Length < 58 || Tag(b, 0) != "OggS") throw new InvalidDataException("Not an Ogg file");
            int segments = b[26], packet = 27 + segments;
            if (packet + 16 > b.Length || b[packet] != 1 || System.Text.Encoding.ASCII.GetString(b, packet + 1, 6) != "vorbis") throw new InvalidDataException("Not an Ogg Vorbis stream");
            int channels = b[packet + 11], rate = BitConverter.ToInt32(b, packet + 12);
            long granule = -1;
            for (int p = b.Length - 27; p >= 0; p--)
                if (b[p] == 'O' && Tag(b, p) == "OggS") { granule = BitConverter.ToInt64(b, p + 6); break; }
            if (channels <= 0 || rate <= 0 || granule <= 0) throw new InvalidDataException("Ogg Vorbis stream without length");
            return AudioClip.Create("", (int)Math.Min(granule, int.MaxValue), channels, rate, false);
        }

        static string Tag(byte[] b, int at) => at + 4 <= b.Length ? System.Text.Encoding.ASCII.GetString(b, at, 4) : "";
    }
}
