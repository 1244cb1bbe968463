using System;
using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>
/// Counts how many notes a channel has sounding on one PlayTime position, for the Sampler's
/// Available-Voices automation. Pure logic, kept out of Arrangement so it can be re-verified on
/// its own.
/// </summary>
public static class VoiceDemandMath
{
    /// <summary>Wraps the pattern-local content beat of the rendered clip repeat.</summary>
    public static double PatternBeatAt(
        int barInClip,
        double beatInBar,
        double patternBeats,
        int beatsPerBar,
        double contentOffsetBeats = 0.0,
        double tempoRatio = 1.0)
    {
        // The form !(x > 0) also catches NaN. A zero, negative or NaN pattern length falls back to
        // one bar.
        if (!(patternBeats > 0)) patternBeats = beatsPerBar;
        if (!(tempoRatio > 0)) tempoRatio = 1.0;
        return Wrap(
            contentOffsetBeats + ((barInClip * beatsPerBar + beatInBar) * tempoRatio),
            patternBeats);
    }

    private static double Wrap(double value, double period)
    {
        if (period <= 0) return value;
        // The % operator keeps the sign of the dividend, so the period is added before a second %.
        // Example: -1 with period 4 gives 3.
        return ((value % period) + period) % period;
    }

    /// <summary>The channel's voice pool, at least 1. 1 with no Sampler first.</summary>
    public static int Available(Channel channel)
    {
        // Only a Sampler in the first chain slot sets the pool.
        if (channel == null || channel.Chain.Count == 0 || channel.Chain[0].Kind != ChainDeviceKind.Generator)
            return 1;
        return Math.Max(1, channel.Chain[0].MaxVoices);
    }

    /// <summary>Notes the channel has sounding on this PlayTime beat.</summary>
    public static int Wanted(Channel channel, IReadOnlyList<Pattern> patterns, int bar, double beatInBar, int beatsPerBar)
    {
        if (channel == null || patterns == null || channel.Clips.Count == 0) return 0;

        int wanted = 0;
        foreach (var lc in channel.Clips)
        {
            if (lc.PatternId is not { } pid) continue;

            // Example: at bar 5 with the clip at bar 3, 4 beats per bar and beat 1, this gives 9.
            double clipBeat = (bar - lc.Bar) * beatsPerBar + beatInBar;
            double startBeat = ClipPlacementMath.StartBeatsFromAnchor(lc, beatsPerBar);
            // The clip window is half-open: a note exactly at the end beat falls outside it.
            if (clipBeat < startBeat || clipBeat >= ClipPlacementMath.EndBeatsFromAnchor(lc, beatsPerBar)) continue;

            Pattern p = null;
            for (int i = 0; i < patterns.Count; i++)
                if (patterns[i].Id == pid) { p = patterns[i]; break; }
            if (p == null || p.Notes.Count == 0) continue;

            double patLength = p.LengthBars * beatsPerBar;
            // Subtracting startBeat measures pattern time from the clip's start edge rather than
            // its anchor bar.
            double patTime = PatternBeatAt(
                bar - lc.Bar,
                beatInBar - startBeat,
                patLength,
                beatsPerBar,
                ClipPlacementMath.ContentOffsetBeats(lc, beatsPerBar),
                ClipPlacementMath.TempoRatio(lc));
            // For a zero-length pattern, PatternBeatAt wraps over one bar instead, so this check
            // skips such patterns.
            if (patTime >= patLength) continue;

            foreach (var n in p.Notes)
                if (n.StartBeats <= patTime && patTime < n.StartBeats + n.LengthBeats)
                    wanted++;
        }
        return wanted;
    }
}
