using System;
using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>Accumulates frame and audio-callback measurements between anonymous reports.
/// Counts the slowest reportable measured second rather than every frame, so one bad second cannot be
/// rescued by averaging with many good ones. A gap longer than the counted cap starts a new bucket,
/// which keeps sleeping or screensaver intervals out of the measurement.</summary>
public sealed class UsagePerfWindow
{
    public const double MaxFrameSeconds = 2.0;

    private double bucketSeconds;
    private int bucketFrames;
    private double totalSeconds;
    private long totalFrames;
    private double fpsMin = double.MaxValue;
    private double renderSeconds;
    private double audioSeconds;
    private double loadMax;
    private long xruns;

    public void AddFrame(double seconds, bool counted = true)
    {
        // A rejected or uncounted frame throws away the partial bucket. A measured second is
        // therefore built only from unbroken counted frames. Zero, negative, NaN and anything over
        // MaxFrameSeconds all break the run.
        if (!counted || seconds <= 0 || seconds > MaxFrameSeconds || double.IsNaN(seconds))
        {
            bucketSeconds = 0;
            bucketFrames = 0;
            return;
        }
        bucketSeconds += seconds;
        bucketFrames++;
        // The threshold sits just under one second so a floating-point sum such as 60 × (1/60)
        // still closes the bucket.
        if (bucketSeconds < 0.999999999)
            return;
        // Example: 45 frames summing to 1.0 s give 45 fps. fpsMin keeps the lowest such second.
        double fps = bucketFrames / bucketSeconds;
        if (fps < fpsMin)
            fpsMin = fps;
        totalSeconds += bucketSeconds;
        totalFrames += bucketFrames;
        bucketSeconds = 0;
        bucketFrames = 0;
    }

    public void AddAudio(double render, double audio)
    {
        if (audio <= 0 || render < 0 || double.IsNaN(render) || double.IsNaN(audio))
            return;
        renderSeconds += render;
        audioSeconds += audio;
        // Example: 0.004 s of render for 0.010 s of audio is a load of 0.4. A value above 1 means
        // rendering ran slower than real time.
        double ratio = render / audio;
        if (ratio > loadMax)
            loadMax = ratio;
    }

    public void AddXruns(long count)
    {
        if (count > 0)
            xruns += count;
    }

    public bool HasData => totalFrames > 0 || audioSeconds > 0;

    /// <summary>Returns this window and clears it. Null when no measurement exists.</summary>
    public List<(string, object?)>? Take()
    {
        List<(string, object?)>? row = null;
        if (HasData)
        {
            row = new List<(string, object?)>();
            if (totalFrames > 0)
            {
                row.Add(("fpsAvg", Math.Round(totalFrames / totalSeconds, 1)));
                row.Add(("fpsMin", Math.Round(fpsMin, 1)));
                row.Add(("measuredSec", Math.Round(totalSeconds)));
            }
            if (audioSeconds > 0)
            {
                row.Add(("audioLoadAvg", Math.Round(renderSeconds / audioSeconds, 3)));
                row.Add(("audioLoadMax", Math.Round(loadMax, 3)));
                row.Add(("audioSec", Math.Round(audioSeconds)));
            }
            row.Add(("xruns", xruns));
        }
        // The window is cleared even when null is returned, so a partial bucket never carries into
        // the next window.
        bucketSeconds = 0;
        bucketFrames = 0;
        totalSeconds = 0;
        totalFrames = 0;
        fpsMin = double.MaxValue;
        renderSeconds = 0;
        audioSeconds = 0;
        loadMax = 0;
        xruns = 0;
        return row;
    }
}
