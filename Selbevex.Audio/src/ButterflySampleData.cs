using System.Buffers.Binary;
using System.Buffers.Text;

namespace Selbevex.Audio;

/// <summary>
/// The Butterfly demo's three wave-bank samples as UTF-8 base64 of little-endian 16-bit PCM, in their
/// plainest form, made here once on first use: a 4-bar break at 172 BPM (mono, 44.1 kHz) from the drum
/// kits' plain sounds, a crash (stereo, 44.1 kHz) and a rising noise swell (stereo, 22.05 kHz).
/// </summary>
internal static class ButterflySampleData
{
    private static readonly byte[] Break = Base64Of(BreakTake(), stereo: false);
    private static readonly byte[] Crash = Base64Of(DrumKitWaveBanks.Drum("Cymbal", 44100), stereo: true);
    private static readonly byte[] Swell = Base64Of(SwellTake(), stereo: true);

    public static ReadOnlySpan<byte> BreakPcmMonoBase64Utf8 => Break;
    public static ReadOnlySpan<byte> CrashPcmBase64Utf8 => Crash;
    public static ReadOnlySpan<byte> SwellPcmBase64Utf8 => Swell;

    private static short[] BreakTake()
    {
        var hits = new List<(string, double)>();
        for (int bar = 0; bar < 4; bar++)
        {
            double b = bar * 4;
            hits.AddRange([("Kick", b), ("Snare", b + 1), ("Kick", b + 2.5), ("Snare", b + 3)]);
            for (int eighth = 0; eighth < 8; eighth++) hits.Add(("ClosedHat", b + eighth * 0.5));
        }
        return DrumKitWaveBanks.Loop(44100, 172, 16, [.. hits]);
    }

    /// <summary>Four seconds of noise rising from silence to full and cut off at the top.</summary>
    private static short[] SwellTake()
    {
        const int rate = 22050;
        var take = new short[4 * rate];
        uint seed = 0x9E3779B9u;
        for (int i = 0; i < take.Length; i++)
        {
            seed = seed * 1664525u + 1013904223u;
            double rise = (double)i / take.Length;
            take[i] = (short)(((seed >> 8) / 8388608.0 - 1.0) * rise * rise * 20000);
        }
        return take;
    }

    private static byte[] Base64Of(short[] mono, bool stereo)
    {
        var pcm = stereo ? DrumKitWaveBanks.Stereo(mono) : new byte[mono.Length * 2];
        if (!stereo)
            for (int i = 0; i < mono.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), mono[i]);
        var base64 = new byte[Base64.GetMaxEncodedToUtf8Length(pcm.Length)];
        Base64.EncodeToUtf8(pcm, base64, out _, out var written);
        return base64[..written];
    }
}
