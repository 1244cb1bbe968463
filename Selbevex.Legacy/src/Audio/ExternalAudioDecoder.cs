using System.Buffers.Binary;
using System.Text;
using NLayer;
using NVorbis;
using Selbevex.Audio;
using Selbevex.Audio.WavPack;

namespace Selbevex.Legacy.Audio;

/// <summary>
/// Decodes audio files from outside the program: wav, aiff, flac, wv, mp3 and ogg. The file's own
/// header names the format; the name's extension is asked only when the header is not one of
/// these, so a title or a stem without an extension still decodes. Channels past the second are
/// dropped.
/// </summary>
public static class ExternalAudioDecoder
{
    /// <summary>The decoded audio, or null when the bytes are in no format this reads or are
    /// damaged.</summary>
    public static DecodedAudio? Decode(byte[] bytes, string nameHint)
    {
        if (bytes is null || bytes.Length < 4)
            return null;
        try
        {
            return FormatOf(bytes, nameHint) switch
            {
                "wav" => ReadWav(bytes),
                "aif" or "aiff" or "aifc" => ReadAiff(bytes),
                "flac" => ReadFlac(bytes),
                "wv" => ReadWavPack(bytes),
                "ogg" or "oga" => ReadStream(new VorbisReader(new MemoryStream(bytes), true)),
                "mp3" => ReadStream(new MpegFile(new MemoryStream(bytes))),
                _ => null,
            };
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or EndOfStreamException or ArgumentException)
        {
            return null;
        }
    }

    private static string FormatOf(byte[] b, string nameHint)
    {
        if (Tag(b, 0, "RIFF") && Tag(b, 8, "WAVE")) return "wav";
        if (Tag(b, 0, "FORM") && (Tag(b, 8, "AIFF") || Tag(b, 8, "AIFC"))) return "aiff";
        if (Tag(b, 0, "fLaC")) return "flac";
        if (Tag(b, 0, "wvpk")) return "wv";
        if (Tag(b, 0, "OggS")) return "ogg";
        // An ID3 tag, or an MPEG frame's eleven sync bits.
        if (Tag(b, 0, "ID3") || (b[0] == 0xFF && (b[1] & 0xE0) == 0xE0)) return "mp3";
        string name = nameHint ?? "";
        int dot = name.LastIndexOf('.');
        return dot < 0 ? "" : name[(dot + 1)..].ToLowerInvariant();
    }

    private static bool Tag(byte[] b, int at, string tag)
        => b.Length >= at + tag.Length && Encoding.ASCII.GetString(b, at, tag.Length) == tag;

    /// <summary>RIFF chunks, little-endian: "fmt " (PCM 8/16/24/32-bit, float 32/64-bit, or the
    /// extensible form of either), then "data".</summary>
    private static DecodedAudio ReadWav(byte[] b)
    {
        int format = 0, channels = 0, rate = 0, bits = 0;
        for (int p = 12; p + 8 <= b.Length;)
        {
            string id = Encoding.ASCII.GetString(b, p, 4);
            int size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(p + 4)), (uint)(b.Length - p - 8));
            int body = p + 8;
            if (id == "fmt " && size >= 16)
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 2));
                rate = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(body + 4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 14));
                // The extensible form names the real format in the first two bytes of its sub-format id.
                if (format == 0xFFFE && size >= 26)
                    format = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 24));
            }
            else if (id == "data")
            {
                if (channels == 0 || (format != 1 && format != 3))
                    throw new NotSupportedException($"WAV format {format} is not read.");
                return Split(b, body, size, channels, rate, bits, isFloat: format == 3, bigEndian: false);
            }
            // Chunks are padded to an even length.
            p = body + size + (size & 1);
        }
        throw new InvalidDataException("WAV has no data chunk.");
    }

    /// <summary>IFF chunks, big-endian: "COMM" (channels, frames, bits, an 80-bit rate and, in
    /// AIFC, the compression) and "SSND".</summary>
    private static DecodedAudio ReadAiff(byte[] b)
    {
        int channels = 0, bits = 0, rate = 0;
        long frames = 0;
        bool littleEndian = false, isFloat = false;
        for (int p = 12; p + 8 <= b.Length;)
        {
            string id = Encoding.ASCII.GetString(b, p, 4);
            int size = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(p + 4)), (uint)(b.Length - p - 8));
            int body = p + 8;
            if (id == "COMM" && size >= 18)
            {
                channels = BinaryPrimitives.ReadInt16BigEndian(b.AsSpan(body));
                frames = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(body + 2));
                bits = BinaryPrimitives.ReadInt16BigEndian(b.AsSpan(body + 6));
                rate = (int)Math.Round(Extended(b, body + 8));
                string compression = size >= 22 ? Encoding.ASCII.GetString(b, body + 18, 4) : "NONE";
                littleEndian = compression == "sowt";
                isFloat = compression is "fl32" or "FL32";
                if (!littleEndian && !isFloat && compression is not ("NONE" or "twos"))
                    throw new NotSupportedException($"AIFF compression {compression} is not read.");
            }
            else if (id == "SSND" && size >= 8)
            {
                if (channels == 0) throw new InvalidDataException("AIFF sound before its COMM chunk.");
                int start = body + 8 + (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(body));
                int length = (int)Math.Min(body + size - start, frames * channels * ((bits + 7) / 8));
                return Split(b, start, Math.Max(0, length), channels, rate, bits, isFloat, bigEndian: !littleEndian);
            }
            p = body + size + (size & 1);
        }
        throw new InvalidDataException("AIFF has no sound chunk.");
    }

    /// <summary>The 80-bit IEEE extended value AIFF stores its rate in: sign and 15-bit exponent,
    /// then a 64-bit mantissa with an explicit leading one.</summary>
    private static double Extended(byte[] b, int at)
    {
        int exponent = ((b[at] & 0x7F) << 8) | b[at + 1];
        ulong mantissa = BinaryPrimitives.ReadUInt64BigEndian(b.AsSpan(at + 2));
        double value = mantissa * Math.Pow(2, exponent - 16383 - 63);
        return (b[at] & 0x80) != 0 ? -value : value;
    }

    private static DecodedAudio ReadFlac(byte[] b)
    {
        var flac = FlacDecoder.Decode(b);
        return new DecodedAudio
        {
            Left = flac.Samples[0],
            Right = flac.Channels > 1 ? flac.Samples[1] : (float[])flac.Samples[0].Clone(),
            SampleRate = flac.SampleRate,
        };
    }

    private static DecodedAudio ReadWavPack(byte[] b)
    {
        var wavPack = new WavPackDecoder(b);
        byte[] pcm = new byte[wavPack.SampleCount * 2 * wavPack.Channels];
        wavPack.GetSamples(pcm, 0, wavPack.SampleCount);
        return Split(pcm, 0, pcm.Length, wavPack.Channels, wavPack.SampleRate, 16, isFloat: false, bigEndian: false);
    }

    /// <summary>Reads an interleaved float decoder (NLayer's MpegFile, NVorbis's VorbisReader) to
    /// its end, then disposes it.</summary>
    private static DecodedAudio ReadStream(IDisposable decoder)
    {
        using (decoder)
        {
            (int channels, int rate, Func<float[], int, int, int> read) = decoder switch
            {
                MpegFile mp3 => (mp3.Channels, mp3.SampleRate, (Func<float[], int, int, int>)mp3.ReadSamples),
                VorbisReader ogg => (ogg.Channels, ogg.SampleRate, ogg.ReadSamples),
                _ => throw new NotSupportedException(decoder.GetType().Name),
            };
            if (channels < 1) throw new InvalidDataException("Stream has no channels.");
            var left = new List<float>();
            var right = new List<float>();
            float[] buffer = new float[4096 * channels];
            int n;
            while ((n = read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i + channels <= n; i += channels)
                {
                    left.Add(buffer[i]);
                    right.Add(buffer[channels > 1 ? i + 1 : i]);
                }
            }
            return new DecodedAudio { Left = left.ToArray(), Right = right.ToArray(), SampleRate = rate };
        }
    }

    /// <summary>Interleaved PCM to two float sides: the first two channels, or the one channel on
    /// both. Integer samples scale by their full range; 8-bit WAV is unsigned.</summary>
    private static DecodedAudio Split(byte[] b, int start, int length, int channels, int rate, int bits,
        bool isFloat, bool bigEndian)
    {
        int width = (bits + 7) / 8;
        if (channels < 1 || width < 1 || width > 8 || (isFloat && width != 4 && width != 8) || (!isFloat && width > 4))
            throw new NotSupportedException($"{bits}-bit samples are not read.");
        int frames = Math.Max(0, Math.Min(length, b.Length - start)) / (width * channels);
        var left = new float[frames];
        var right = new float[frames];
        for (int f = 0; f < frames; f++)
        {
            int at = start + f * width * channels;
            left[f] = Sample(b, at, width, isFloat, bigEndian);
            right[f] = channels > 1 ? Sample(b, at + width, width, isFloat, bigEndian) : left[f];
        }
        return new DecodedAudio { Left = left, Right = right, SampleRate = rate };
    }

    private static float Sample(byte[] b, int at, int width, bool isFloat, bool bigEndian)
    {
        var span = b.AsSpan(at, width);
        if (isFloat)
        {
            return width == 8
                ? (float)(bigEndian ? BinaryPrimitives.ReadDoubleBigEndian(span) : BinaryPrimitives.ReadDoubleLittleEndian(span))
                : bigEndian ? BinaryPrimitives.ReadSingleBigEndian(span) : BinaryPrimitives.ReadSingleLittleEndian(span);
        }
        int value = 0;
        for (int i = 0; i < width; i++)
            value |= span[bigEndian ? width - 1 - i : i] << (8 * i);
        if (width == 1 && !bigEndian)
            return (value - 128) / 128f;
        // Sign-extend from the top byte, then scale: 16-bit -32768 gives -1.
        int shift = 32 - 8 * width;
        return ((value << shift) >> shift) / (float)(1L << (8 * width - 1));
    }
}
