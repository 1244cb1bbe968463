using System;
using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Core;

public static class LatencyMeasure
{
    const int Window = 256; // ~5.3 ms at 48 kHz
    const int Hop = 16;

    /// <summary>
    /// Median input-driver latency in ms, or null when the take has too few /
    /// too weak clicks.
    /// </summary>
    /// <remarks>
    /// Each expected click is located by sliding a Goertzel window at the <c>toneHz</c>
    /// frequencies from 100 ms before to 400 ms after it; the first window reaching a
    /// quarter of the loudest one marks the click.
    /// </remarks>
    public static double? MedianLatencyMs(
        RecordedTake take, int beatsPerBar, int sampleRate, IReadOnlyList<double> toneHz, int minClicks = 3)
    {
        ArgumentNullException.ThrowIfNull(take);
        ArgumentNullException.ThrowIfNull(toneHz);
        if (take.Samples.Count < Window || beatsPerBar <= 0 || sampleRate <= 0 || toneHz.Count == 0)
        {
            return null;
        }

        float[] x = [.. take.Samples];
        double clickFrames = (double)take.BarFrames / beatsPerBar;
        int pre = (int)(0.100 * sampleRate), post = (int)(0.400 * sampleRate);
        List<double> latencies = [];

        // u is the first beat at or after the take start, so expect is never negative. A beat is
        // BarFrames divided by beatsPerBar engine frames.
        double u = Math.Ceiling(take.SongStartFrame / clickFrames);
        while (true)
        {
            int expect = (int)Math.Round((u * clickFrames - take.SongStartFrame) / take.EngineFramesPerSample);
            if (expect >= x.Length)
            {
                break;
            }

            int lo = Math.Max(0, expect - pre);
            // Capping hi keeps the whole Goertzel window inside the samples, so a click too close
            // to the end is skipped.
            int hi = Math.Min(x.Length - Window, expect + post);
            if (hi > lo)
            {
                List<double> score = [];
                for (int p = lo; p <= hi; p += Hop)
                {
                    double s = 0;
                    foreach (double hz in toneHz)
                    {
                        s += Goertzel(x, p, Window, hz, sampleRate);
                    }
                    score.Add(s);
                }
                double peakScore = score.Max();
                List<double> sorted = [.. score];
                sorted.Sort();
                // For an even count this takes the upper middle value, as the final latency median
                // does.
                double medianScore = sorted[sorted.Count / 2];
                if (peakScore > 0 && peakScore >= medianScore * 8) // a click, not noise
                {
                    // Locate the click by its leading edge (quarter-of-peak threshold),
                    // not by its peak.
                    for (int i = 0; i < score.Count; i++)
                    {
                        if (score[i] >= peakScore * 0.25)
                        {
                            int toneStart = lo + i * Hop + Window / 2; // Goertzel window centre
                            // A positive value means the click arrived after its beat: 480 samples
                            // at 48000 Hz is 10 ms.
                            latencies.Add((toneStart - expect) * 1000.0 / sampleRate);
                            break;
                        }
                    }
                }
            }
            u++;
        }

        if (latencies.Count < minClicks)
        {
            return null;
        }

        latencies.Sort();
        return latencies[latencies.Count / 2];
    }

    static double Goertzel(float[] x, int start, int length, double hz, int sampleRate)
    {
        double w = 2 * Math.PI * hz / sampleRate;
        double c = 2 * Math.Cos(w);
        double s1 = 0, s2 = 0;
        for (int i = 0; i < length; i++)
        {
            double s = x[start + i] + (c * s1) - s2;
            s2 = s1;
            s1 = s;
        }
        // This is unnormalised power that grows with amplitude squared. Only ratios of it are used
        // (8 times the median, a quarter of the peak), so the scale cancels.
        return (s1 * s1) + (s2 * s2) - (c * s1 * s2);
    }
}
