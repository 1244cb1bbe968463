using System;

namespace Selbevex.Audio;

internal readonly struct Mnts5RingSource(float[] data) : IResampleSource
{
    public void Read(long start, Span<float> destination)
    {
        var buffer = data;
        // The mask only wraps indices correctly because RingSize is a power of two; negative
        // positions read as silence so the engine's start behind the write head begins quiet.
        var mask = buffer.Length - 1;
        for (var i = 0; i < destination.Length; i++)
        {
            var index = start + i;
            destination[i] = index >= 0 ? buffer[index & mask] : 0f;
        }
    }
}

/// <summary>
/// MNTS 5.0 as a <see cref="IStreamingPitchShifter"/> for live instrument playback: one contiguous block per audio
/// callback. The input passes through a ring buffer that the engine reads <see cref="LatencyAt44k"/> samples (scaled
/// to the sample rate) behind the write head, so onset detection on the fed input can look ahead of the render cursor.
/// </summary>
internal sealed class Mnts5LiveShifter : IStreamingPitchShifter
{
    /// <summary>Core bootstrap delay of the input ring — new input becomes audible this many output samples later.</summary>
    public const int LatencyAt44k = 2560;
    /// <summary>Latency reported to the scheduler, slightly above the core delay.</summary>
    public const int ReportedLatencyAt44k = 2700;
    /// <summary>
    /// 2^16 samples at 44.1 kHz is about 1.49 s; the write head may never lead the engine's read
    /// position by more than this, or unread input is overwritten.
    /// </summary>
    private const int RingSize = 65536; // power of 2, 2^16/44.1k ≈ 1.5 s of input headroom

    private readonly float[] _ringL = new float[RingSize], _ringR = new float[RingSize];
    private readonly Mnts5OnsetDetector _detector;
    private readonly Mnts5Engine<Mnts5RingSource> _engine;
    private long _fed;

    public Mnts5LiveShifter(int sampleRate)
    {
        // The engine starts the latency behind the ring's write head; its horizon follows the detector.
        _detector = new Mnts5OnsetDetector(sampleRate, 1.5);
        // At 48 kHz this gives round(2560 × 48000 / 44100) = 2786 samples.
        int latency = (int)Math.Round(LatencyAt44k * sampleRate / 44100.0);
        var onsets = new Mnts5LiveOnsets(_detector);
        var sourceL = new Mnts5RingSource(_ringL);
        var sourceR = new Mnts5RingSource(_ringR);
        // Starting at -latency keeps the read cursor exactly this far behind _fed, since both
        // advance by count per call at timeRate 1.
        _engine = new Mnts5Engine<Mnts5RingSource>(in sourceL, in sourceR, formantCompensation: false, onsets,
            new Mnts5Params(sampleRate, 36, 6, 24, 30, 11.5, 11.5, 0), startPosition: -latency)
        {
            Horizon = t => _detector.HorizonAfter(t + 1)
        };
    }

    public void Process(float pitchRatio, float[] left, float[] right, int from, int count)
    {
        // Input must reach the ring and the detector before rendering, so the engine's reads and
        // onset horizon cover the samples it is about to consume.
        for (int i = 0; i < count; i++)
        {
            int s = from + i;
            int o = (int)(_fed & (RingSize - 1));
            _ringL[o] = left[s];
            _ringR[o] = right[s];
            _detector.Feed(0.5f * (left[s] + right[s]));
            _fed++;
        }
        // The output overwrites the same span the input was taken from, in place.
        _engine.Render(left.AsSpan(from, count), right.AsSpan(from, count), 1, pitchRatio);
    }
}
