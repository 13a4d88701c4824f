// Stand-in for Unity's UnityWebRequestMultimedia and DownloadHandlerAudioClip: the downloaded file is
// really decoded far enough to know its length (.ogg with NVorbis, .mp3 with NLayer, .wav by its header).
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using NLayer;
using NVorbis;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string clipName;
        readonly AudioType type;
        long samples;
        int channels, frequency;
        AudioClip clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            type = audioType;
            try { clipName = Path.GetFileNameWithoutExtension(new Uri(url).LocalPath); }
            catch (UriFormatException) { clipName = ""; }
        }

        public bool streamAudio { get; set; }

        // The clip is made once, on the caller's (main) thread; null when the download did not decode.
        public static AudioClip GetContent(UnityWebRequest www)
        {
            var handler = (DownloadHandlerAudioClip)www.downloadHandler;
            if (ReferenceEquals(handler.clip, null) && handler.frequency > 0)
                handler.clip = AudioClip.Create(handler.clipName, (int)handler.samples, handler.channels, handler.frequency, handler.streamAudio);
            return handler.clip;
        }

        protected override string ReceiveData(byte[] data)
        {
            try
            {
                switch (type)
                {
                    case AudioType.OGGVORBIS:
                        using (var ogg = new VorbisReader(new MemoryStream(data), true))
                        {
                            channels = ogg.Channels;
                            frequency = ogg.SampleRate;
                            samples = ogg.TotalSamples;
                        }
                        break;
                    case AudioType.MPEG:
                        using (var mp3 = new MpegFile(new MemoryStream(data)))
                        {
                            channels = mp3.Channels;
                            frequency = mp3.SampleRate;
                            // Length counts the decoded bytes: float samples of all channels.
                            samples = channels > 0 ? mp3.Length / (channels * sizeof(float)) : 0;
                        }
                        break;
                    case AudioType.WAV:
                        ReadWav(data);
                        break;
                }
            }
            catch (Exception) { samples = 0; }
            if (samples <= 0 || samples > int.MaxValue || channels <= 0 || frequency <= 0)
            {
                frequency = 0;
                return "Cannot decode audio";
            }
            return null;
        }

        // RIFF/WAVE: the fmt chunk gives channels, rate and frame size; the data chunk's size the frame count.
        void ReadWav(byte[] d)
        {
            if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE") return;
            int format = 0, blockAlign = 0;
            long dataBytes = 0;
            for (long p = 12; p + 8 <= d.Length;)
            {
                string id = Encoding.ASCII.GetString(d, (int)p, 4);
                long size = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan((int)p + 4));
                var body = d.AsSpan((int)p + 8);
                if (id == "fmt " && size >= 16 && body.Length >= 16)
                {
                    format = BinaryPrimitives.ReadUInt16LittleEndian(body);
                    channels = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(2));
                    frequency = BinaryPrimitives.ReadInt32LittleEndian(body.Slice(4));
                    blockAlign = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(12));
                }
                else if (id == "data") dataBytes = Math.Min(size, body.Length); // streamed files may overstate it
                p += 8 + size + (size & 1);
            }
            // PCM, IEEE float or WAVE_FORMAT_EXTENSIBLE: one block per sample frame.
            bool frameBlocks = format == 1 || format == 3 || format == 0xFFFE;
            samples = frameBlocks && blockAlign > 0 ? dataBytes / blockAlign : 0;
        }
    }
}
