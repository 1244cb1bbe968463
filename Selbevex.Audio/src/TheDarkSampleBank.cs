/*
 * Reads a bank of named PCM samples from an embedded assembly resource.
 * TheDarkSampleBank.BuildEntries parses the resource once through EzwbBank.Load and keeps the
 * result in a static cache. Each later call builds new WaveBankEntry objects from the cached ones.
 * EzwbBank.Load checks an 8-byte header, then walks a run of length-prefixed records.
 */
using System.Linq;

namespace Selbevex.Audio
{
    /// <summary>
    /// Factory sample bank for The Dark demo, loaded from an embedded resource.
    /// Each call returns fresh copies of the cached entries.
    /// </summary>
    public static class TheDarkSampleBank
    {
        /// <summary>
        /// Filled on the first BuildEntries call. A missing or rejected resource leaves an empty
        /// list here, and that empty list stays cached.
        /// </summary>
        static System.Collections.Generic.List<Selbevex.Core.WaveBankEntry> _entries;

        /// <summary>The Dark bank, served from the embedded <c>.ezwb</c> resource.</summary>
        public static System.Collections.Generic.List<Selbevex.Core.WaveBankEntry> BuildEntries()
        {
            if (_entries == null) { _entries = Load(); }

            // Only the entry objects are new. PcmWv still points at the cached byte array, so
            // writing into it changes what later callers get.
            return _entries.Select(e => new Selbevex.Core.WaveBankEntry
            {
                Name = e.Name,
                SampleRate = e.SampleRate,
                PcmWv = e.PcmWv
            }).ToList();
        }

        static System.Collections.Generic.List<Selbevex.Core.WaveBankEntry> Load()
        {
            return EzwbBank.Load("Selbevex.Audio.Assets.TheDarkSamples.ezwb");
        }
    }


    /// <summary>
    /// Minimal reader for the uncompressed <c>.ezwb</c> wire format (magic "EZWB", version 1).
    /// Loads embedded bank resources.
    /// </summary>
    static class EzwbBank
    {
        public static System.Collections.Generic.List<Selbevex.Core.WaveBankEntry> Load(string resourceName)
        {
            var list = new System.Collections.Generic.List<Selbevex.Core.WaveBankEntry>();
            using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (s == null) { return list; }

                byte[] b;
                using (var ms = new System.IO.MemoryStream())
                {
                    s.CopyTo(ms);
                    b = ms.ToArray();
                }

                if (b.Length < 8 || b[0] != (byte)'E' || b[1] != (byte)'Z' || b[2] != (byte)'W' || b[3] != (byte)'B' || b[4] != 1)
                {
                    return list;
                }

                // The entry count is a little-endian 16-bit value in bytes 6–7: the bytes 0x03,
                // 0x01 give 3 | 256 = 259. Byte 5 is not read.
                int count = b[6] | (b[7] << 8);
                int p = 8;
                for (int i = 0; i < count && p < b.Length; i++)
                {
                    // Each record is a one-byte name length (so names are at most 255 bytes), the
                    // UTF-8 name, then two Int32 values in machine byte order: the rate and the
                    // PCM length. A record that runs past the end throws rather than being
                    // skipped.
                    int nlen = b[p]; p++;
                    string name = System.Text.Encoding.UTF8.GetString(b, p, nlen); p += nlen;
                    int rate = System.BitConverter.ToInt32(b, p);
                    int pcmLen = System.BitConverter.ToInt32(b, p + 4); p += 8;
                    byte[] pcm = new byte[pcmLen];
                    System.Array.Copy(b, p, pcm, 0, pcmLen); p += pcmLen;
                    list.Add(new Selbevex.Core.WaveBankEntry { Name = name, SampleRate = rate, PcmWv = pcm });
                }
            }

            return list;
        }
    }
}
