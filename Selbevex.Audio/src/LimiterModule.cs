/*
 * Provides a stereo lookahead peak limiter: a descriptor with linear ceiling and gain, release and
 * millisecond lookahead ports, and LimiterState holding the delay line and gain computer. Render
 * scales input by the makeup gain and derives each frame's desired gain from its undelayed peak.
 * It keeps a sliding minimum of those values over the lookahead and applies it, with instant
 * attack and exponential release, to audio read back from the delay line, then clamps to the
 * ceiling. A change of lookahead resets the state before processing.
 */
namespace Selbevex.Audio;

using Selbevex.Core;

/// <summary>
/// 'fx.limiter': a feed-forward peak limiter with a delay-line lookahead. The audio path is
/// delayed by the lookahead, while the gain runs on undelayed input with an exact sliding-window
/// minimum, so every delayed sample already knows about the loudest peak inside its lookahead
/// window.
/// </summary>
public static class LimiterModule
{
    public const string TypeId = "fx.limiter";

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["gain", "ceiling", "release"],
        Meters = [new MeterDescriptor { Id = "gr", Name = "GR", Kind = MeterKind.GainReductionDb, FloorDb = -30 }],
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "ceiling", Name = "Ceiling", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.97f, Min = 0.05f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "release", Name = "Release", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.15f, Min = 0.005f, Max = 2f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "lookahead", Name = "Lookahead (ms)", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 2f, Min = 0.1f, Max = 10f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "gain", Name = "Gain", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f, Min = 0.1f, Max = 8f, Kind = PortKind.Level },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f }
        ]
    };
}

/// <summary>Per-instance state for the limiter.</summary>
public sealed class LimiterState : IMeterSource
{
    /// <summary>
    /// Sizes the delay line and deque; the lookahead argument is clamped to it in Render.
    /// </summary>
    private const int MaxLookaheadMs = 10;

    private readonly int _sampleRate;
    private readonly float[] _delayL;
    private readonly float[] _delayR;

    // Sliding minimum over the last window + 1 desired-gain values: the sample being output and
    // the window after it.
    private readonly long[] _minIndex;
    private readonly float[] _minValue;
    /// <summary>
    /// Next write slot in the delay line.
    /// </summary>
    private int _head;
    private int _minFront, _minBack;
    /// <summary>
    /// Frame counter used as the deque's index for expiry.
    /// </summary>
    private long _n;
    public bool TryReadMeter(string meterId, out float value)
    {
        // Only "gr" is recognised; other ids return false with zero.
        value = meterId == "gr" ? LastGainReductionDb : 0f;

        return meterId == "gr";
    }

    public float LastGainReductionDb { get; private set; }

    /// <summary>
    /// -1 matches no real window, so the first Render always runs Reset and sets it.
    /// </summary>
    private int _window = -1;
    private float _gain = 1f;

    public LimiterState(int sampleRate)
    {
        _sampleRate = sampleRate;
        // Room for 10 ms plus two slots, at least 8: at 48 kHz, 480 + 2 = 482. The deque shares
        // this size.
        var size = Math.Max(8, (sampleRate * MaxLookaheadMs / 1000) + 2);
        _delayL = new float[size];
        _delayR = new float[size];
        _minIndex = new long[size];
        _minValue = new float[size];
    }

    public void Reset()
    {
        Array.Clear(_delayL);
        Array.Clear(_delayR);
        _head = 0;
        _minFront = _minBack = 0;
        _n = 0;
        _gain = 1f;
        LastGainReductionDb = 0f;
        _window = -1;
    }

    public void Render(float ceiling, float releaseSeconds, float lookaheadMs, float makeup,
        float[] inL, float[] inR, int from, int to, float[] outL, float[] outR)
    {
        ceiling = Math.Clamp(ceiling, 0.001f, 1f);
        makeup = Math.Max(0.01f, makeup);
        var minGain = 1f;
        // Lookahead in frames, truncated: 2 ms at 48 kHz is 96. The upper bound keeps the read
        // slot apart from the write slot.
        var window = Math.Clamp((int)(_sampleRate * Math.Clamp(lookaheadMs, 0.1f, MaxLookaheadMs) / 1000f), 1, _delayL.Length - 1);
        if (window != _window)
        {
            // Restarting the delay line and deque keeps the read offset and the minimum's span in
            // step; audio buffered so far is dropped.
            Reset();
            _window = window;
        }

        // Release coefficient per frame: 0.15 s at 48 kHz gives exp(-1/7200), about 0.99986.
        var releaseCoef = MathF.Exp(-1f / (Math.Max(0.001f, releaseSeconds) * _sampleRate));
        for (var s = from; s < to; s++)
        {
            // Buffers are indexed from zero; from and to only set the frame count. Makeup is
            // applied before detection, so added level is limited too.
            var inputL = inL[s - from] * makeup;
            var inputR = inR[s - from] * makeup;
            var peak = MathF.Max(MathF.Abs(inputL), MathF.Abs(inputR));
            // Ceiling 0.97 with a peak of 1.94 gives a desired gain of 0.5.
            var desired = peak > ceiling ? ceiling / peak : 1f;

            // Drop tail entries above the new value so the deque stays ascending and the front
            // stays the minimum.
            while (_minBack != _minFront)
            {
                var tail = (_minBack - 1 + _minValue.Length) % _minValue.Length;
                if (_minValue[tail] <= desired)
                {
                    break;
                }

                _minBack = tail;
            }

            _minValue[_minBack] = desired;
            _minIndex[_minBack] = _n;
            _minBack = (_minBack + 1) % _minValue.Length;
            // The sample output this frame is window frames old, so it stays in the minimum.
            while (_minFront != _minBack && _minIndex[_minFront] < _n - window)
            {
                _minFront = (_minFront + 1) % _minValue.Length;
            }

            var target = _minFront != _minBack ? _minValue[_minFront] : 1f;
            // Attack is instant; a rise glides toward the target at the release rate.
            _gain = target < _gain ? target : target + ((_gain - target) * releaseCoef);

            // Read before writing, so the output is the sample written window frames ago; its own
            // desired gain is still inside the minimum.
            var read = (_head + _delayL.Length - window) % _delayL.Length;
            var outputL = _delayL[read];
            var outputR = _delayR[read];
            _delayL[_head] = inputL;
            _delayR[_head] = inputR;
            _head = (_head + 1) % _delayL.Length;
            _n++;

            if (_gain < minGain)
            {
                minGain = _gain;
            }

            // Hard clamp to the ceiling after the gain.
            outL[s - from] = Math.Clamp(outputL * _gain, -ceiling, ceiling);
            outR[s - from] = Math.Clamp(outputR * _gain, -ceiling, ceiling);
        }

        // Deepest reduction this block as positive dB: a minimum gain of 0.5 reports about 6.02.
        LastGainReductionDb = minGain >= 1f ? 0f : -20f * MathF.Log10(Math.Max(1e-6f, minGain));
    }
}
