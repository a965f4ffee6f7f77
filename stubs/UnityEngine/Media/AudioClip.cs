// Stand-in for Unity's AudioClip: a real buffer of float samples (interleaved channels) with its channels and frequency,
// made by AudioClip.Create or decoded from a WAV file for Resources; GetData/SetData read and write it. Nothing is played.
using System;
using System.Text;

namespace UnityEngine
{
    public enum AudioDataLoadState { Loaded = 2 }

    public sealed class AudioClip : Object
    {
        float[] m_data = new float[0];   // samples * channels values, interleaved
        int m_samples;
        int m_channels = 1;
        int m_frequency = 44100;

        AudioClip() { }

        public int samples => m_samples;
        public int channels => m_channels;
        public int frequency => m_frequency;
        public float length => m_frequency > 0 ? (float)m_samples / m_frequency : 0f;
        // The stand-in decodes a clip when it is made, so its data is always loaded.
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        /// <summary>
        /// Always true here, with nothing to load; in Unity a clip can start Unloaded and load
        /// later.
        /// </summary>
        public bool LoadAudioData() => true;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels < 1) throw new ArgumentException("Number of channels must be at least 1", nameof(channels));
            if (frequency < 1) throw new ArgumentException("Frequency must be at least 1", nameof(frequency));
            if (lengthSamples < 1) throw new ArgumentException("Length must be at least 1 sample", nameof(lengthSamples));
            return new AudioClip
            {
                name = name,
                m_samples = lengthSamples,
                m_channels = channels,
                m_frequency = frequency,
                m_data = new float[(long)lengthSamples * channels],
            };
        }

        // Reads data.Length values starting at sample offsetSamples, wrapping around at the end of the clip.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (m_data.Length == 0 || offsetSamples < 0) return false;
            int at = (int)((long)offsetSamples * m_channels % m_data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = m_data[at];
                if (++at == m_data.Length) at = 0;
            }
            return true;
        }

        // Writes data.Length values starting at sample offsetSamples, wrapping around at the end of the clip.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (m_data.Length == 0 || offsetSamples < 0) return false;
            int at = (int)((long)offsetSamples * m_channels % m_data.Length);
            int n = Math.Min(data.Length, m_data.Length);
            for (int i = 0; i < n; i++)
            {
                m_data[at] = data[i];
                if (++at == m_data.Length) at = 0;
            }
            return true;
        }

        internal override void Internal_AfterClone()
        {
            base.Internal_AfterClone();
            m_data = (float[])m_data.Clone();
        }

        // For the Resources loader: decodes a RIFF/WAVE file (PCM 8/16/24/32-bit integer, 32/64-bit float, plain or
        // WAVE_FORMAT_EXTENSIBLE). Returns null when the bytes are not a WAV file this can read.
        internal static AudioClip Internal_FromWav(byte[] bytes, string name)
        {
            if (bytes == null || bytes.Length < 12) return null;
            if (Ascii(bytes, 0) != "RIFF" || Ascii(bytes, 8) != "WAVE") return null;
            int format = -1, channels = 0, frequency = 0, bits = 0;
            int dataStart = -1, dataLength = 0;
            int pos = 12;
            while (pos + 8 <= bytes.Length)
            {
                string id = Ascii(bytes, pos);
                long size = BitConverter.ToUInt32(bytes, pos + 4);
                int body = pos + 8;
                long available = bytes.Length - body;
                if (id == "fmt " && size >= 16 && available >= 16)
                {
                    format = BitConverter.ToUInt16(bytes, body);
                    channels = BitConverter.ToUInt16(bytes, body + 2);
                    frequency = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToUInt16(bytes, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE: the real format is the first two bytes of the sub-format GUID.
                    if (format == 0xFFFE && size >= 40 && available >= 26) format = BitConverter.ToUInt16(bytes, body + 24);
                }
                else if (id == "data")
                {
                    dataStart = body;
                    dataLength = (int)Math.Min(size, available);   // a streamed writer may leave the size unset
                    break;
                }
                pos = (int)Math.Min(bytes.Length, body + size + (size & 1));
            }
            if (dataStart < 0 || channels < 1 || frequency < 1) return null;
            int bytesPerValue = bits / 8;
            bool isFloat = format == 3;
            if (format != 1 && !isFloat) return null;
            if (isFloat ? bits != 32 && bits != 64 : bits != 8 && bits != 16 && bits != 24 && bits != 32) return null;

            int frames = dataLength / (bytesPerValue * channels);
            var data = new float[(long)frames * channels];
            int p = dataStart;
            for (int i = 0; i < data.Length; i++, p += bytesPerValue)
            {
                float v;
                if (isFloat) v = bits == 32 ? BitConverter.ToSingle(bytes, p) : (float)BitConverter.ToDouble(bytes, p);
                else switch (bits)
                {
                    case 8: v = (bytes[p] - 128) / 128f; break;
                    case 16: v = BitConverter.ToInt16(bytes, p) / 32768f; break;
                    case 24: v = ((bytes[p] | bytes[p + 1] << 8 | (sbyte)bytes[p + 2] << 16)) / 8388608f; break;
                    default: v = (float)(BitConverter.ToInt32(bytes, p) / 2147483648.0); break;
                }
                data[i] = v;
            }
            return new AudioClip
            {
                name = name,
                m_samples = frames,
                m_channels = channels,
                m_frequency = frequency,
                m_data = data,
            };
        }

        static string Ascii(byte[] bytes, int at) =>
            at + 4 <= bytes.Length ? Encoding.ASCII.GetString(bytes, at, 4) : "";
    }
}
