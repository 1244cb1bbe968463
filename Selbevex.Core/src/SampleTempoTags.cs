/*
 * Reads a tempo that a sample declares about itself, either from its file name or from the acid
 * chunk of a RIFF/WAVE file, without decoding audio. FromFileName strips any directory, matches
 * both number-before-bpm and bpm-before-number patterns, and accepts a value only when every
 * in-range match agrees. FromWavFile walks the RIFF chunk list, returns the first acid chunk it
 * meets and replaces out-of-range fields with 0 or 4.
 */
using System.Text.RegularExpressions;

namespace Selbevex.Core;

/// <summary>Explicit authorship of a sample's tempo, read without decoding its audio.</summary>
public static class SampleTempoTags
{
    public const double MinTagBpm = 40.0;

    public const double MaxTagBpm = 300.0;

    static readonly Regex NumberFirst = new(
        @"(?<![0-9A-Za-z.])(?<n>\d{2,3}(?:[.,]\d{1,3})?)[ _\-]?bpm(?![A-Za-z])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    static readonly Regex BpmFirst = new(
        @"(?<![A-Za-z])bpm[ _\-]?(?<n>\d{2,3}(?:[.,]\d{1,3})?)(?![0-9])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static double? FromFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Both slash kinds count as separators, so Windows and Unix paths give the same leaf.
        var slash = Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\'));
        var leaf = slash >= 0 ? name[(slash + 1)..] : name;
        double? found = null;
        // Out-of-range matches are skipped before the agreement check, so 'drums_400bpm_120bpm'
        // yields 120, while 'kick_90bpm_120bpm' yields null because 90 and 120 disagree.
        foreach (var rx in new[] { NumberFirst, BpmFirst })
        {
            foreach (Match m in rx.Matches(leaf))
            {
                // A comma decimal separator is rewritten to a point before invariant parsing.
                if (!double.TryParse(
                        m.Groups["n"].Value.Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var bpm))
                {
                    continue;
                }

                if (bpm is < MinTagBpm or > MaxTagBpm)
                {
                    continue;
                }

                if (found is { } agreed && Math.Abs(agreed - bpm) > 1e-6)
                {
                    return null;
                }

                found = bpm;
            }
        }

        return found;
    }

    public static WavTempoChunk? FromWavFile(ReadOnlySpan<byte> file)
    {
        static uint U32(ReadOnlySpan<byte> b, int at)
            => (uint)(b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24);

        // Requires the 12-byte RIFF header with the WAVE form type; anything else gives null.
        if (file.Length < 12 || file[0] != (byte)'R' || file[1] != (byte)'I'
            || file[2] != (byte)'F' || file[3] != (byte)'F'
            || file[8] != (byte)'W' || file[9] != (byte)'A'
            || file[10] != (byte)'V' || file[11] != (byte)'E')
        {
            return null;
        }

        var at = 12;
        while (at + 8 <= file.Length)
        {
            var id = U32(file, at);
            var size = U32(file, at + 4);
            var body = at + 8;
            // Clamps the declared size to the bytes actually present, so a truncated chunk is
            // never read past the end of the file.
            var available = (int)Math.Min(size, (uint)(file.Length - body));
            // With at least 24 body bytes, every read below, up to body+23, stays within the file.
            if (id == 0x6469_6361 /* "acid" */ && available >= 24)
            {
                var flags = U32(file, body);
                var frames = U32(file, body + 12);
                var numerator = (ushort)(file[body + 16] | file[body + 17] << 8);
                var denominator = (ushort)(file[body + 18] | file[body + 19] << 8);
                var raw = U32(file, body + 20);
                var suggested = BitConverter.Int32BitsToSingle((int)raw);
                // Out-of-range fields fall back: a non-finite or out-of-range tempo and a count
                // outside 1–99999 become 0, and meter values outside 1–32 become 4. Bit 0 of flags
                // is passed as the last argument.
                return new WavTempoChunk(
                    float.IsFinite(suggested) && suggested >= MinTagBpm && suggested <= MaxTagBpm
                        ? suggested
                        : 0,
                    frames > 0 && frames < 100_000 ? (int)frames : 0,
                    denominator > 0 && denominator <= 32 ? denominator : 4,
                    numerator > 0 && numerator <= 32 ? numerator : 4,
                    (flags & 1) != 0);
            }

            // Chunks are padded to an even length as in RIFF, and the fallback to at+8 makes sure
            // the walk always moves forward.
            var next = body + available + (available & 1);
            at = next > at ? next : at + 8;
        }

        return null;
    }

}
