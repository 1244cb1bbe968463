/*
 * Defines a stereo lookahead limiter with a selectable detector. The static descriptor publishes
 * the ports, the meters and a latency fixed at the 5 ms maximum lookahead, and Limiter2State does
 * the per-block work. Each Render call writes gain-scaled input into a delay ring and analyses a
 * sample lookahead frames ahead of the one being output. It turns that level into a target gain,
 * keeps a sliding minimum of targets over lookahead plus hold, averages it over the lookahead with
 * a box filter, and applies it with instant attack and exponential release. Reset restores unity
 * state, and the first Render after it snaps the parameter smoothers.
 */
namespace Selbevex.Audio;

using Selbevex.Audio.Dsp;
using Selbevex.Core;

/// <summary>
/// The limiter (2): the same lookahead architecture as <see cref="LimiterModule"/>, surfaced
/// fully: threshold, in-gain, out-gain, release, lookahead, hold, detector mode (peak/RMS/ISP),
/// and range (maximum reduction), with input/gain-reduction meters. The sliding minimum runs
/// over <c>lookahead + hold</c>.
/// </summary>
public static class Limiter2Module
{
    // ── descriptor ───────────────────────────────────────────────────────
    public const string TypeId = "fx.limiter2";
    /// <summary>
    /// These maxima size per-instance buffers: the lookahead fixes the delay ring and the reported
    /// latency, and lookahead plus hold fixes the sliding-minimum capacity, so raising either grows
    /// memory for every instance.
    /// </summary>
    public const float MaxLookaheadMs = 5f;
    public const float MaxHoldMs = 100f;
    public const float ThresholdMin = -30f;
    public const float InGainMin = -12f;
    public const float InGainMax = 24f;
    public const float OutGainMin = -24f;
    public const float OutGainMax = 12f;
    public const float ReleaseMin = 0.001f;
    public const float ReleaseMax = 1f;
    /// <summary>
    /// Deepest allowed reduction in dB; at 48 the gain floor is 10^(-48/20), about 0.004.
    /// </summary>
    public const float RangeMax = 48f;

    /// <summary>Detector modes, matching the <c>detect</c> port's choice indices.</summary>
    public const int DetectPeak = 0;
    public const int DetectRms = 1;
    public const int DetectIsp = 2;

    /// <summary>The module's latency in frames for a given sample rate — public so the
    /// preview path (<see cref="MasteringPlugin"/>) can size its history render without an
    /// instance.</summary>
    public static int LatencyFrames(int sampleRate) =>
        (int)Math.Ceiling(MaxLookaheadMs / 1000.0 * Math.Max(1, sampleRate));

    /// <summary>
    /// Order must match DetectPeak, DetectRms and DetectIsp, because Render uses the rounded choice
    /// index as the mode.
    /// </summary>
    public static readonly string[] DetectChoices = ["Peak", "RMS", "ISP"];

    /// <summary>
    /// Reported latency depends only on the sample rate, so the full 5 ms is declared whatever the
    /// lookahead port says; release, lookahead and hold carry seconds while displaying
    /// milliseconds.
    /// </summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["threshold", "release", "inGain"],
        DeclaredLatencyFrames = (comp, sr) => LatencyFrames(sr),
        Meters =
        [
            new MeterDescriptor { Id = "in", Name = "Input level", Kind = MeterKind.LevelDb, FloorDb = -48 },
            new MeterDescriptor { Id = "gr", Name = "Gain reduction", Kind = MeterKind.GainReductionDb, FloorDb = -30, SharesTrack = true }
        ],
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inGain", Name = "Input gain", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = InGainMin, Max = InGainMax, Kind = PortKind.Generic, Unit = ValueUnit.Decibels },
            new PortDescriptor { Id = "threshold", Name = "Threshold", Direction = PortDirection.Input, Rate = PortRate.Control, Default = -0.3f, Min = ThresholdMin, Max = 0f, Kind = PortKind.Generic, Unit = ValueUnit.Decibels },
            new PortDescriptor { Id = "release", Name = "Release", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.1f, Min = ReleaseMin, Max = ReleaseMax, Kind = PortKind.Seconds, Unit = ValueUnit.Milliseconds },
            new PortDescriptor { Id = "lookahead", Name = "Lookahead", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.0015f, Min = 0.0001f, Max = MaxLookaheadMs / 1000f, Kind = PortKind.Seconds, Unit = ValueUnit.Milliseconds },
            new PortDescriptor { Id = "hold", Name = "Hold", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = MaxHoldMs / 1000f, Kind = PortKind.Seconds, Unit = ValueUnit.Milliseconds },
            new PortDescriptor { Id = "detect", Name = "Detect", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 2f, Kind = PortKind.Choice, Choices = DetectChoices },
            new PortDescriptor { Id = "range", Name = "Range", Direction = PortDirection.Input, Rate = PortRate.Control, Default = RangeMax, Min = 0f, Max = RangeMax, Kind = PortKind.Generic, Unit = ValueUnit.Decibels },
            new PortDescriptor { Id = "outGain", Name = "Output gain", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = OutGainMin, Max = OutGainMax, Kind = PortKind.Generic, Unit = ValueUnit.Decibels },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f }
        ]
    };
}

/// <summary>Per-instance state for the Limiter (2).</summary>
public sealed class Limiter2State : IMeterSource
{
    /// <summary>
    /// Time constant of the RMS detector's one-pole mean-square average, turned into a per-frame
    /// coefficient in Render.
    /// </summary>
    private const float RmsWindowMs = 5f;
    private readonly int _sampleRate;
    private readonly int _latency;
    /// <summary>
    /// Delay rings of _latency + 1 frames: each frame writes at _write and reads the slot after it,
    /// which was written _latency frames earlier.
    /// </summary>
    private readonly float[] _audioL;
    private readonly float[] _audioR;
    private int _write;

    // Sliding-window minimum over the combined (lookahead + hold) window.
    private readonly long[] _minIndex;
    /// <summary>
    /// Monotonic deque kept as a ring: values rise from _minFront to _minBack, so the front is the
    /// smallest target in the window, and _minIndex holds each entry's frame number for expiry.
    /// </summary>
    private readonly float[] _minValue;
    private int _minFront;
    private int _minBack;
    /// <summary>
    /// Box filter over the last lookahead frames of the sliding-minimum gain, with _boxSum as its
    /// running total, turning a step in the minimum into a linear ramp.
    /// </summary>
    private readonly float[] _box;
    private int _boxWrite;
    private double _boxSum;
    private int _boxLength;
    /// <summary>
    /// Frame counter used as the deque index; long, so it outlasts an int at audio rates.
    /// </summary>
    private long _n;
    /// <summary>
    /// Applied gain, carried across blocks so a release continues from where the last block
    /// stopped.
    /// </summary>
    private float _gain = 1f;

    // RMS state.
    private float _msEnv;

    // True-peak detection: 4x sinc interpolation over an 8-sample window around
    // the candidate, three reconstruction points merged with the base peak.
    private const int IspTaps = 8;
    private const int IspLead = IspTaps / 2;
    private static readonly float[][] IspWeights = BuildIspWeights();
    /// <summary>
    /// Last IspTaps analysed samples, oldest first.
    /// </summary>
    private readonly float[] _isp = new float[IspTaps];

    /// <summary>The smoothed threshold applied at each <see cref="_write"/> slot, so the
    /// output clamp can read the threshold that was current when its audio was analysed.</summary>
    private readonly float[] _thresholdLine;
    private OnePoleSmoother _threshold;
    private OnePoleSmoother _inGain;
    private OnePoleSmoother _outGain;
    /// <summary>
    /// False after Reset; the next Render snaps the smoothers to their targets instead of gliding
    /// from unity.
    /// </summary>
    private bool _primed;

    /// <summary>Input level follower behind the "in" meter.</summary>
    private LevelFollower _level;
    /// <summary>
    /// Deepest reduction of the last block as a positive dB figure, read by the gr meter.
    /// </summary>
    private float _lastReductionDb;

    public Limiter2State(int sampleRate)
    {
        _sampleRate = sampleRate;
        _latency = Limiter2Module.LatencyFrames(sampleRate);
        // The extra slot makes the slot after _write exactly _latency frames old; at 48 kHz the
        // latency is 240 and the ring 241.
        var langth = _latency + 1;
        _audioL = new float[langth];
        _audioR = new float[langth];

        // Capacity covers the longest deque window, max lookahead plus max hold plus one, with
        // slack: at 48 kHz, 240 + 4800 + 4 = 5044.
        var holdFrames = (int)Math.Ceiling(Limiter2Module.MaxHoldMs / 1000.0 * sampleRate);
        var capacity = _latency + holdFrames + 4;
        _minIndex = new long[capacity];
        _minValue = new float[capacity];
        // The box and threshold line share the ring's length, because lookahead frames never
        // exceed _latency.
        _box = new float[_latency + 1];
        _thresholdLine = new float[_latency + 1];

        _threshold = new OnePoleSmoother(20f, sampleRate, 1f);
        _inGain = new OnePoleSmoother(20f, sampleRate, 1f);
        _outGain = new OnePoleSmoother(20f, sampleRate, 1f);

        Reset();
    }
    /// <summary>Total latency in frames — the full lookahead delay, whatever the
    /// current lookahead setting.</summary>
    public int LatencyFrames => _latency;
    /// <summary>Always reports quiet.</summary>
    public bool IsQuiet => true;

    public bool TryReadMeter(string meterId, out float value)
    {
        switch (meterId)
        {
            // The follower is fed once per block in Render, after input gain.
            case "in":
                value = _level.Db;

                return true;
            case "gr":
                value = _lastReductionDb;

                return true;
            // Unknown meter ids return false with zero.
            default:
                value = 0f;

                return false;
        }
    }

    public void Reset()
    {
        Array.Clear(_audioL);
        Array.Clear(_audioR);
        _write = 0;
        _minFront = _minBack = 0;
        // Unity in the box means no reduction until a peak arrives.
        Array.Fill(_box, 1f);
        _boxWrite = 0;
        _boxLength = 0;
        _boxSum = 0;
        _n = 0;
        _gain = 1f;
        _msEnv = 0f;
        Array.Clear(_isp);
        // This unity fill is replaced by the threshold target in the priming Render.
        Array.Fill(_thresholdLine, 1f);
        _primed = false;
        _level.Reset();
        _lastReductionDb = 0;
    }

    /// <summary>
    /// Non-finite values, NaN or infinity, take the fallback; finite values are clamped to the
    /// range.
    /// </summary>
    private static float Clean(float value, float min, float max, float fallback) =>
        float.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;

    /// <summary>
    /// 4x windowed-sinc interpolation taps read as convolution taps: three
    /// reconstruction points, each an 8-sample weighted sum of the window around
    /// the candidate, offset by a quarter to three-quarters of a sample.
    /// </summary>
    private static float[][] BuildIspWeights()
    {
        // Sinc windowed by a Lanczos window with a = 4: 1 at the centre, zero from four samples
        // out.
        double Sinc(double x) =>
            Math.Abs(x) < 1e-9 ? 1.0 : Math.Abs(x) >= 4.0 ? 0.0 : Math.Sin(Math.PI * x) / (Math.PI * x) * Math.Sin(Math.PI * x / 4.0) / (Math.PI * x / 4.0);

        var weights = new float[3][];
        for (var point = 0; point < 3; point++)
        {
            // Fractions 0.25, 0.5 and 0.75 place the three points between taps 3 and 4.
            var frac = (point + 1) * 0.25f;
            weights[point] = new float[IspTaps];
            for (var tap = 0; tap < IspTaps; tap++)
            {
                // Tap t gets sinc(3 + frac - t), reconstructing the signal at position 3 + frac in
                // the window; with frac 0.5, taps 3 and 4 weigh equally.
                double offset = frac - (tap - (IspLead - 1));
                weights[point][tap] = (float)Sinc(offset);
            }
        }

        return weights;
    }

    /// <summary>Push the next source sample into the ISP window and return the
    /// peak of the base sample plus the three 4x reconstruction points.</summary>
    private float InterSamplePeak(float newest)
    {
        // Shift left and append, so _isp[7] is newest and the base sample _isp[3] is four pushes
        // old, the lag that IspLead adds to the analysis offset in Render.
        Array.Copy(_isp, 1, _isp, 0, IspTaps - 1);
        _isp[IspTaps - 1] = newest;

        var peak = MathF.Abs(_isp[IspLead - 1]);
        foreach (var taps in IspWeights)
        {
            var point = 0f;
            for (var tap = 0; tap < IspTaps; tap++)
            {
                point += _isp[tap] * taps[tap];
            }

            peak = MathF.Max(peak, MathF.Abs(point));
        }

        return peak;
    }

    public unsafe void Render(float inGainDb, float thresholdDb, float release, float lookahead, float hold, float detect, float rangeDb, float outGainDb,
        float[] inL, float[] inR, int count, float[] outL, float[] outR)
    {
        // Parameters arrive in dB and become linear targets, with 0 dB for non-finite input; a
        // threshold of -0.3 dB becomes about 0.966.
        _inGain.SetTarget(MathF.Pow(10f, Clean(inGainDb, Limiter2Module.InGainMin, Limiter2Module.InGainMax, 0f) / 20f));
        _threshold.SetTarget(MathF.Pow(10f, Clean(thresholdDb, Limiter2Module.ThresholdMin, 0f, 0f) / 20f));
        _outGain.SetTarget(MathF.Pow(10f, Clean(outGainDb, Limiter2Module.OutGainMin, Limiter2Module.OutGainMax, 0f) / 20f));
        if (!_primed)
        {
            _primed = true;
            _inGain.Snap(_inGain.Target);
            _threshold.Snap(_threshold.Target);
            _outGain.Snap(_outGain.Target);
            // The threshold line takes the same value, so the output clamp never reads leftover
            // unity entries.
            Array.Fill(_thresholdLine, _threshold.Target);
        }

        // Range 48 dB gives a floor near 0.004; range 0 gives 1, which disables reduction.
        var floor = MathF.Pow(10f, -Clean(rangeDb, 0f, Limiter2Module.RangeMax, Limiter2Module.RangeMax) / 20f);
        var mode = Math.Clamp((int)MathF.Round(float.IsFinite(detect) ? detect : 0f), 0, 2);
        // The hard output clamp is skipped in RMS mode, where the detector level can sit below the
        // sample peaks.
        var clampOutput = mode != Limiter2Module.DetectRms;

        // Lookahead in frames: 1.5 ms at 48 kHz rounds to 72. The upper bound leaves room for the
        // ISP lead inside the ring, 240 - 4 = 236.
        var latencyFrames = Math.Clamp((int)MathF.Round(Clean(lookahead, 0.0001f, Limiter2Module.MaxLookaheadMs / 1000f, 0.0015f) * _sampleRate), 1, _latency - IspLead);
        var holdFrames = (int)(Clean(hold, 0f, Limiter2Module.MaxHoldMs / 1000f, 0f) * _sampleRate);
        // The window holds lookahead plus hold plus one targets, e.g. 72 + 0 + 1 = 73; capping at
        // capacity - 2 keeps a free slot even after a push and before expiry.
        var windowFrames = Math.Min(latencyFrames + holdFrames + 1, _minValue.Length - 2);

        // Per-frame release coefficient: 0.1 s at 48 kHz gives exp(-1/4800), about 0.99979.
        var releaseCoef = MathF.Exp(-1f / (Clean(release, Limiter2Module.ReleaseMin, Limiter2Module.ReleaseMax, 0.1f) * _sampleRate));
        var rmsCoef = 1f - MathF.Exp(-1f / (RmsWindowMs / 1000f * _sampleRate));
        // On a lookahead change the box is refilled with the current minimum, so its average
        // starts at the gain already in force instead of stepping.
        if (latencyFrames != _boxLength)
        {
            _boxLength = latencyFrames;
            var fill = _minFront != _minBack ? _minValue[_minFront] : 1f;
            Array.Fill(_box, fill, 0, latencyFrames);
            _boxWrite = 0;
            _boxSum = (double)fill * latencyFrames;
        }

        var minGain = 1f;
        var maxPeak = 0f;
        for (var frame = 0; frame < count; frame++)
        {
            var gIn = _inGain.Next();
            var gThreshold = _threshold.Next();
            var gOut = _outGain.Next();
            // Input gain is applied before storage, so detection and output both see the gained
            // signal.
            var sampleL = inL[frame] * gIn;
            var sampleR = inR[frame] * gIn;
            _audioL[_write] = sampleL;
            _audioR[_write] = sampleR;

            // Analysis reads the sample written _latency - latencyFrames frames ago, latencyFrames
            // ahead of the output slot (240 - 72 = 168 back). ISP mode reads IspLead frames newer,
            // so the window's base sample, four pushes old, is the one latencyFrames ahead.
            var analyseIndex = _write - (_latency - latencyFrames - (mode == Limiter2Module.DetectIsp ? IspLead : 0));
            if (analyseIndex < 0)
            {
                analyseIndex += _audioL.Length;
            }

            var analysedL = _audioL[analyseIndex];
            var analysedR = _audioR[analyseIndex];

            float peak;
            if (mode == Limiter2Module.DetectRms)
            {
                // The louder channel's power is smoothed by the 5 ms one-pole, then square-rooted
                // back to a level.
                var power = MathF.Max(analysedL * analysedL, analysedR * analysedR);
                _msEnv += (power - _msEnv) * rmsCoef;
                peak = MathF.Sqrt(MathF.Max(0f, _msEnv));
            }
            else if (mode == Limiter2Module.DetectIsp)
            {
                // The louder channel's signed sample feeds the interpolation window, and its
                // reconstruction peak is merged with the current analysed magnitudes.
                var newest = MathF.Abs(analysedL) >= MathF.Abs(analysedR) ? analysedL : analysedR;
                peak = MathF.Max(InterSamplePeak(newest), MathF.Max(MathF.Abs(analysedL), MathF.Abs(analysedR)));
            }
            else
            {
                peak = MathF.Max(MathF.Abs(analysedL), MathF.Abs(analysedR));
            }

            // Non-finite levels are kept out of the block's meter peak.
            if (peak > maxPeak && float.IsFinite(peak))
            {
                maxPeak = peak;
            }

            // The target brings the level down to the threshold, but no lower than the floor: a
            // peak of 1.2 at threshold 0.966 gives about 0.805.
            var target = peak > gThreshold ? MathF.Max(gThreshold / peak, floor) : 1f;
            // Drop tail entries larger than the new target; while it stays in the window they can
            // never be the minimum.
            while (_minBack != _minFront)
            {
                var tail = (_minBack - 1 + _minValue.Length) % _minValue.Length;
                if (_minValue[tail] <= target)
                {
                    break;
                }

                _minBack = tail;
            }

            _minValue[_minBack] = target;
            _minIndex[_minBack] = _n;
            _minBack = (_minBack + 1) % _minValue.Length;
            // Expire entries at or before _n - windowFrames, keeping the last windowFrames targets
            // with their minimum at the front.
            while (_minFront != _minBack && _minIndex[_minFront] <= _n - windowFrames)
            {
                _minFront = (_minFront + 1) % _minValue.Length;
            }

            var rawGain = _minFront != _minBack ? _minValue[_minFront] : 1f;
            // Running-sum update. Because the minimum holds a low target for lookahead + hold + 1
            // frames, the average has fully reached it by the time the peak sample is output.
            _boxSum += rawGain - _box[_boxWrite];
            _box[_boxWrite] = rawGain;
            _boxWrite = _boxWrite + 1 == latencyFrames ? 0 : _boxWrite + 1;
            // The cap keeps rounding drift in the running sum from giving a gain above unity.
            var smooth = (float)Math.Min(1.0, _boxSum / latencyFrames);
            // Drops take effect at once; rises approach the smoothed value at the release rate.
            _gain = smooth <= _gain ? smooth : smooth + ((_gain - smooth) * releaseCoef);

            var outIndex = _write + 1 == _audioL.Length ? 0 : _write + 1;
            var sampleOutL = _audioL[outIndex] * _gain;
            var sampleOutR = _audioR[outIndex] * _gain;

            // Record this frame's threshold so a later frame can find the one in force when its
            // audio was analysed.
            _thresholdLine[_write] = gThreshold;
            if (clampOutput)
            {
                // Output clamp (peak and ISP detection): the threshold line's value
                // latencyFrames slots back is the threshold this audio was analysed
                // against; the clamp uses the larger of that and the current one.
                var thresholdIndex = _write - latencyFrames;
                if (thresholdIndex < 0)
                {
                    thresholdIndex += _thresholdLine.Length;
                }

                var limit = MathF.Max(gThreshold, _thresholdLine[thresholdIndex]);
                sampleOutL = Math.Clamp(sampleOutL, -limit, limit);
                sampleOutR = Math.Clamp(sampleOutR, -limit, limit);
            }

            // Output gain is applied after the clamp, so the effective ceiling is threshold times
            // output gain.
            outL[frame] = sampleOutL * gOut;
            outR[frame] = sampleOutR * gOut;
            // The slot just read, the oldest, becomes the next write slot.
            _write = outIndex;
            _n++;

            if (_gain < minGain)
            {
                minGain = _gain;
            }
        }

        // The follower gets one value per block: the block's largest detector level.
        ReadOnlySpan<float> peakSpan = stackalloc float[] { maxPeak };
        _level.Observe(peakSpan);
        // Reduction as positive dB: a minimum gain of 0.5 reports about 6.02, and unity or above
        // reports 0.
        _lastReductionDb = minGain >= 1f ? 0f : -20f * MathF.Log10(Math.Max(minGain, 1e-6f));
    }
}
