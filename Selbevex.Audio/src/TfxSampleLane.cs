using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A non-real-time TFX lane applied to a bar: each region over the bar rewrites the bar's frames it covers
/// from the region's source audio (read through the reader, so a region may read ahead or behind what plays),
/// as its slot's effect says (<see cref="TfxSampleEffects"/>).
/// </summary>
public static class TfxSampleLane
{
    /// <summary>The song frames the lane's regions over <paramref name="bar"/> read, or null when none covers it.</summary>
    public static (long, long)? ReadRange(TfxLane? lane, int bar, int barFrames, int beatsPerBar)
    {
        if (lane is null) return null;
        (long, long)? range = null;
        foreach (var region in Over(lane, bar, beatsPerBar))
        {
            var (start, end) = Frames(region, barFrames, beatsPerBar);
            range = range is { } r ? (Math.Min(r.Item1, start), Math.Max(r.Item2, end)) : (start, end);
        }
        return range;
    }

    /// <summary>Rewrites the frames of <paramref name="bar"/> the lane's regions cover in the work buffers;
    /// <paramref name="nrtL"/> and <paramref name="nrtR"/> are the caller's scratch, grown here as needed.</summary>
    public static void ApplyToBar(TfxLane? lane, int bar, int barFrames, int beatsPerBar, ITfxSourceReader reader,
        short[] workL, short[] workR, ref short[]? nrtL, ref short[]? nrtR, IPitchEngine pitch)
    {
        if (lane is null) return;
        long barStart = (long)bar * barFrames;
        foreach (var region in Over(lane, bar, beatsPerBar))
        {
            var slot = lane.Slots.Find(s => s.Id == region.SlotId);
            if (slot is null) continue;
            var (start, end) = Frames(region, barFrames, beatsPerBar);
            int length = (int)(end - start);
            if (length <= 0) continue;
            if (nrtL is null || nrtL.Length < length) { nrtL = new short[length]; nrtR = new short[length]; }
            reader.Read(start, length, nrtL, nrtR!, 0);
            short[] srcL = nrtL, srcR = nrtR!;
            float semitones = TfxSampleEffects.Param(slot, "param");
            if (slot.ModuleTypeId == "nrt.pitch" && semitones != 0f)
            {
                // The legacy engine takes the old program's factor, which lowers the pitch as it grows.
                float factor = MathF.Pow(2f, -semitones / 12f);
                srcL = pitch.PitchShift(nrtL.AsSpan(0, length).ToArray(), factor);
                srcR = pitch.PitchShift(nrtR!.AsSpan(0, length).ToArray(), factor);
            }
            long from = Math.Max(start, barStart), to = Math.Min(end, barStart + barFrames);
            for (long f = from; f < to; f++)
            {
                double x = TfxSampleEffects.SourceAt(slot, (int)(f - start), length, out float gain);
                int i = (int)x;
                float frac = (float)(x - i);
                int j = Math.Min(i + 1, length - 1);
                float l = (srcL[i] + (srcL[j] - srcL[i]) * frac) * gain;
                float r = (srcR[i] + (srcR[j] - srcR[i]) * frac) * gain;
                workL[f - barStart] = (short)Math.Clamp(TfxSampleEffects.InPlace(slot, l), short.MinValue, short.MaxValue);
                workR[f - barStart] = (short)Math.Clamp(TfxSampleEffects.InPlace(slot, r), short.MinValue, short.MaxValue);
            }
        }
    }

    private static IEnumerable<TfxRegion> Over(TfxLane lane, int bar, int beatsPerBar)
    {
        double from = (double)bar * beatsPerBar, to = from + beatsPerBar;
        foreach (var region in lane.Regions)
            if (region.StartBeats < to && region.EndBeats > from && region.LengthBeats > 0)
                yield return region;
    }

    private static (long Start, long End) Frames(TfxRegion region, int barFrames, int beatsPerBar)
    {
        double perBeat = barFrames / (double)Math.Max(1, beatsPerBar);
        return ((long)Math.Round(region.StartBeats * perBeat), (long)Math.Round(region.EndBeats * perBeat));
    }
}
