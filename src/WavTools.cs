/*
 * Scales the volume of 16-bit PCM wave data held in memory, used by SoundBank before it builds its
 * players.
 */
using System;
using System.Text;

namespace GTA4Overhaul
{
    internal static class WavTools
    {
        /// <summary>Scales the samples of a 16-bit PCM wave by the gain. Anything else, or a gain of 1, comes back unchanged.</summary>
        public static byte[] Scale(byte[] wav, float gain)
        {
            try
            {
                // Inputs under 44 bytes, and any gain of 0.999 or more, are returned as they came
                // in.
                if (wav == null || wav.Length < 44 || gain >= 0.999f) return wav;
                // Offset 12 skips the RIFF header and the WAVE tag, landing on the first chunk.
                int pos = 12, bits = 0, format = 0, dataStart = -1, dataLen = 0;
                while (pos + 8 <= wav.Length)
                {
                    string id = Encoding.ASCII.GetString(wav, pos, 4);
                    int size = BitConverter.ToInt32(wav, pos + 4);
                    if (id == "fmt ")
                    {
                        // The format tag and bits per sample sit at offsets 0 and 14 of the fmt
                        // chunk body.
                        format = BitConverter.ToInt16(wav, pos + 8);
                        bits = BitConverter.ToInt16(wav, pos + 22);
                    }
                    else if (id == "data")
                    {
                        dataStart = pos + 8;
                        dataLen = Math.Min(size, wav.Length - dataStart);
                        break;
                    }
                    // Chunks are padded to an even length, so an odd size skips one extra byte.
                    pos += 8 + size + (size & 1);
                }
                if (dataStart < 0 || format != 1 || bits != 16) return wav;
                // The output is a copy, so the caller's array stays unchanged.
                byte[] scaled = (byte[])wav.Clone();
                // The i + 1 bound leaves a trailing odd byte alone.
                for (int i = dataStart; i + 1 < dataStart + dataLen; i += 2)
                {
                    // For example, sample 1000 at gain 0.8 becomes 800.
                    int s = (int)Math.Round(BitConverter.ToInt16(scaled, i) * gain);
                    if (s > 32767) s = 32767;
                    else if (s < -32768) s = -32768;
                    // Written back little-endian, low byte first.
                    scaled[i] = (byte)(s & 255);
                    scaled[i + 1] = (byte)((s >> 8) & 255);
                }
                return scaled;
            }
            catch { return wav; }
        }
    }
}
