/*
 * Converts strings to and from gzip-compressed form, treating each char as one byte: text is
 * narrowed to bytes, compressed or decompressed, and the resulting bytes are widened back to a
 * string of one char per byte. Both conversions try Latin-1 first, check a few sampled positions,
 * and fall back to a manual per-char loop, logging to the console when a check fails. Zip and
 * UnZip share these helpers, so the byte-for-byte mapping must stay the same in both directions.
 */
using System.IO.Compression;
using System.Text;
using Selbevex.Legacy.Compression;

namespace Selbevex.Legacy;

public static class Funzip
{
    public static string Zip(string value)
    {
        byte[] bytes = CharsToBytes(value);
        using var output = new MemoryStream();
        // leaveOpen is true so that disposing the gzip stream at the end of this statement writes
        // its final block without closing output. ToArray then sees the complete compressed data.
        using (var gzip = new GZipStream(output, CompressionMode.Compress, true))
            gzip.Write(bytes, 0, bytes.Length);
        return BytesToChars(output.ToArray());
    }

    public static string UnZip(string sData)
    {
        // The string is narrowed back to bytes before decompressing, and the decompressed bytes
        // are widened again, mirroring Zip in reverse.
        return BytesToChars(ManagedGZip.Decompress(CharsToBytes(sData)));
    }

    /// <summary>
    /// Latin1 restoration of the original byte stream. Fast path first; if the result does not
    /// look intact, falls back to a manual narrowing loop.
    /// </summary>
    private static byte[] CharsToBytes(string sData)
    {
        byte[] bytes = Encoding.Latin1.GetBytes(sData);
        if (LooksIntact(sData, bytes))
            return bytes;
        // The fallback runs only when the length differs or a sampled position does not match the
        // low byte of its char.
        Console.WriteLine($"[funzip] Latin1 narrowing produced a corrupt buffer ({Describe(sData, bytes)}); retrying with the manual loop.");
        bytes = new byte[sData.Length];
        for (int i = 0; i < sData.Length; i++)
            bytes[i] = (byte)sData[i];
        if (!LooksIntact(sData, bytes))
            Console.WriteLine($"[funzip] manual narrowing ALSO produced a corrupt buffer ({Describe(sData, bytes)}); decompression will likely fail.");
        return bytes;
    }

    /// <summary>
    /// Samples five positions rather than the whole buffer. For length 10 it checks 0, 1, 5, 8 and
    /// 9, comparing each byte with the low 8 bits of the char.
    /// </summary>
    private static bool LooksIntact(string sData, byte[] bytes)
    {
        if (bytes.Length != sData.Length)
            return false;
        foreach (int i in new[] { 0, 1, sData.Length / 2, sData.Length - 2, sData.Length - 1 })
        {
            // bounds guard: for an empty string sData.Length - 1 is -1, and evaluating
            // bytes[-1] would throw IndexOutOfRangeException out of what is meant to be
            // an "intact?" probe.
            if (i >= 0 && i < sData.Length && bytes[i] != (byte)(sData[i] & 0xFF))
                return false;
        }
        return true;
    }

    private static string Describe(string sData, byte[] bytes)
    {
        // Shows the first two chars as hex, or "(short)" when there are fewer than two.
        string head = sData.Length >= 2 ? $"{(int)sData[0]:x2} {(int)sData[1]:x2}" : "(short)";
        string headBytes = bytes.Length >= 2 ? $"{bytes[0]:x2} {bytes[1]:x2}" : "(short)";
        return $"chars {sData.Length} -> bytes {bytes.Length}, first chars {head} vs bytes {headBytes}";
    }

    /// <summary>
    /// Exact inverse of CharsToBytes.
    /// </summary>
    private static string BytesToChars(byte[] bytes)
    {
        // Latin-1 decoding gives one char per byte, so the check compares each sampled char, cast
        // back to a byte, with its source byte.
        string s = Encoding.Latin1.GetString(bytes);
        if (LooksIntactChars(bytes, s))
            return s;
        Console.WriteLine($"[funzip] Latin1 widening produced a corrupt string ({DescribeChars(bytes, s)}); retrying with the manual loop.");
        var builder = new StringBuilder(bytes.Length);
        foreach (byte b in bytes)
            builder.Append((char)b);
        s = builder.ToString();
        if (!LooksIntactChars(bytes, s))
            Console.WriteLine($"[funzip] manual widening ALSO produced a corrupt string ({DescribeChars(bytes, s)}); the saved/compressed output will likely be unreadable.");
        return s;
    }

    /// <summary>
    /// Uses the same five sampled positions as LooksIntact, with the roles of string and bytes
    /// swapped.
    /// </summary>
    private static bool LooksIntactChars(byte[] bytes, string s)
    {
        if (s.Length != bytes.Length)
            return false;
        foreach (int i in new[] { 0, 1, bytes.Length / 2, bytes.Length - 2, bytes.Length - 1 })
        {
            if (i >= 0 && i < bytes.Length && (byte)s[i] != bytes[i])
                return false;
        }
        return true;
    }

    private static string DescribeChars(byte[] bytes, string s)
    {
        string head = bytes.Length >= 2 ? $"{bytes[0]:x2} {bytes[1]:x2}" : "(short)";
        string headChars = s.Length >= 2 ? $"{(int)s[0]:x2} {(int)s[1]:x2}" : "(short)";
        return $"bytes {bytes.Length} -> chars {s.Length}, first bytes {head} vs chars {headChars}";
    }
}
