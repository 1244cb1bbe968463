/*
 * Loads three embedded raw PCM clips the first time All is read, splitting each clip's interleaved
 * 16-bit stereo frames into separate left and right arrays, and caches the result. Bank serves
 * that same cached array by slot index as a wave-bank sample source. BarFrames turns a tempo into
 * frames per four-beat bar at the fixed rate.
 */
using System;
using System.IO;
using System.Reflection;

namespace Selbevex.Audio;

/// <summary>
/// Embedded stereo 16-bit PCM clips used by the effect-panel preview player.
/// </summary>
public static class EffectPreviewSources
{
    public const int SampleRate = 44_100;
    private static Source[]? sources;
    /// <summary>
    /// If a resource is missing, the throw happens before assignment, so the cache stays null and
    /// the next read retries.
    /// </summary>
    public static Source[] All => sources ??= new[]
    {
        Load("Voice", "EffectPreviewVoice.pcm", 120f),
        Load("Piano", "EffectPreviewPiano.pcm", 120f),
        Load("Beat", "EffectPreviewBreak.pcm", 160.79f),
    };
    /// <summary>
    /// 240 is four beats of 60 seconds each, so 120 bpm gives 44100*240/120 = 88200 frames; tempos
    /// below 1 are clamped to 1.
    /// </summary>
    public static int BarFrames(float bpm) => (int)MathF.Round(SampleRate * 240f / MathF.Max(bpm, 1f));
    private static Source Load(string name, string resource, float bpm)
    {
        byte[] raw = Read(resource);
        // Each frame is four bytes, so trailing bytes short of a whole frame are dropped.
        int n = raw.Length / 4;
        short[] l = new short[n], r = new short[n];
        // Bytes are little-endian, low byte first, and the short cast restores the sign.
        for (int i = 0; i < n; i++) { l[i] = (short)(raw[i*4] | raw[i*4+1] << 8); r[i] = (short)(raw[i*4+2] | raw[i*4+3] << 8); }
        return new Source { Name = name, Bpm = bpm, Left = l, Right = r };
    }
    private static byte[] Read(string resource)
    {
        Assembly asm = typeof(EffectPreviewSources).Assembly;
        string name = "Selbevex.Audio.Assets." + resource;
        using Stream s = asm.GetManifestResourceStream(name) ?? throw new InvalidDataException("Missing embedded effect-preview source: " + name);
        using MemoryStream m = new(); s.CopyTo(m); return m.ToArray();
    }
    /// <summary>Exposes the preview clips as a wave-bank sample source.</summary>
    private sealed class SourceBank : IWaveBankSampleSource
    {
        public int Count => All.Length;
        public bool TryGetSample(int slot, out short[] left, out short[] right, out int sampleRate)
        {
            sampleRate = SampleRate;
            // The uint cast makes negative slots fail the same bounds test as slots past the end.
            if ((uint)slot < All.Length) { Source s = All[slot]; left = s.Left; right = s.Right; return true; }
            left = Array.Empty<short>(); right = Array.Empty<short>(); return false;
        }
    }
    public static IWaveBankSampleSource Bank { get; } = new SourceBank();
    public sealed class Source
    {
        public required string Name { get; init; }
        public required float Bpm { get; init; }
        public required short[] Left { get; init; }
        public required short[] Right { get; init; }
        public float Seconds => Left.Length / (float)SampleRate;
    }
}
