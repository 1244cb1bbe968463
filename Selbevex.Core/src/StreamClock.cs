/*
 * Estimates the offset between a time in seconds and a frame count advancing at a fixed Rate, from
 * (seconds, frames) pairs passed to Observe. Each pair yields an intercept, frames minus Rate
 * times seconds, and the intercept used is the largest one seen within the last WindowSeconds.
 * FramesAt and SecondsAt convert through that intercept, and HasEstimate reports when enough
 * observations over a long enough span have arrived.
 */
using System;
using System.Collections.Generic;

namespace Selbevex.Core;

public sealed class StreamClock(double rate, double windowSeconds = 3.0)
{
    /// <summary>
    /// Intercepts strictly decrease from front to back, so the front holds the window's maximum.
    /// </summary>
    readonly LinkedList<(double Seconds, double Intercept)> window = new();
    int observations;
    double firstSeconds = double.NaN;
    double lastSeconds = double.NaN;
    double startSeconds = double.NaN;

    public double Rate { get; } = rate > 0 ? rate : throw new ArgumentOutOfRangeException(nameof(rate));
    public double WindowSeconds { get; } = Math.Max(0.1, windowSeconds);
    public int MinObservations { get; init; } = 8;
    public double MinSpanSeconds { get; init; } = 0.25;
    public double WarmupSeconds { get; init; } = 0.5;
    public bool HasEstimate => observations >= MinObservations
                               && lastSeconds - firstSeconds >= MinSpanSeconds
                               && window.Count > 0;
    public double Intercept => window.Count > 0 ? window.First!.Value.Intercept : double.NaN;
    public void Reset()
    {
        window.Clear();
        observations = 0;
        firstSeconds = double.NaN;
        lastSeconds = double.NaN;
        startSeconds = double.NaN;
    }
    public void Observe(double seconds, double frames)
    {
        if (double.IsNaN(seconds) || double.IsNaN(frames))
        {
            return;
        }

        if (double.IsNaN(startSeconds))
        {
            startSeconds = seconds;
        }

        // Ignore observations during the warm-up period after the first one.
        if (seconds < startSeconds + WarmupSeconds)
        {
            return;
        }

        double intercept = frames - (Rate * seconds);
        // Dropping back entries with no larger intercept keeps the order decreasing; e.g.
        // intercepts 100 then 120 leave only 120.
        while (window.Count > 0 && window.Last!.Value.Intercept <= intercept)
        {
            window.RemoveLast();
        }

        window.AddLast((seconds, intercept));
        while (window.Count > 0 && window.First!.Value.Seconds < seconds - WindowSeconds)
        {
            window.RemoveFirst();
        }

        if (observations == 0)
        {
            firstSeconds = seconds;
        }

        lastSeconds = seconds;
        observations++;
    }
    public double FramesAt(double seconds) => Intercept + (Rate * seconds);
    public double SecondsAt(double frames) => (frames - Intercept) / Rate;
}
