using System.Numerics;
using Selbevex.Audio.Dsp;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// fx.ringmod2: a two-channel ring modulator. A sine carrier at frequency rings against
/// the two audio inputs separately, controlled by three per-channel controls:
/// <list type="bullet">
/// <item><description><b>Bias</b> (0.0–1.0, default 0.0): a constant added to the modulation
/// waveform. At 0.0 the modulation swings ±1 and the inputs pass through nulled whenever it
/// crosses zero. At 1.0 the modulation is a constant 1, so the output passes through unchanged.
/// </description></item>
/// <item><description><b>Rectify</b> (-1.0–1.0, default 0.0): folds the negative half-cycle of the
/// carrier up toward its positive peak. 0.0 is a plain sine, 1.0 a full-wave rectified sine, and
/// negative values fold in the other direction.</description></item>
/// <item><description><b>Spread</b> (0.0–1.0, default 0.0): offsets the right channel's carrier
/// phase by up to half a cycle from the left's. At 0.0 both channels ring against the same phase.
/// </description></item>
/// </list>
///   The phase accumulator carries across blocks; Frequency, Bias, Rectify and Spread are
/// smoothed per sample (Frequency in the log domain) so a changed Frequency reads as
/// one continuous pitch glide and a step in any control ramps rather than clicking.
/// </summary>
public static class RingMod2Module
{
    public const string TypeId = "fx.ringmod2";
    public const float MinFrequency = 10f;
    public const float MaxFrequency = 10240f;
    public const float DefaultFrequency = 440f;
    /// <summary>
    /// Time constant shared by all four smoothers; also sets how long Bias takes to settle before
    /// the copy path applies.
    /// </summary>
    public const float SmoothingMs = 10f;

    /// <summary>Folds the carrier's negative half-cycle toward its positive peak, blended by
    /// <paramref name="rectify"/>: 0.0 leaves a plain sine, 1.0 gives a full-wave rectified sine,
    /// and negative values fold in the other direction. Maps [-1,1] into [-1,1].</summary>
    public static float Shape(float carrier, float rectify)
    {
        if (rectify > 0f)
        {
            // For positive rectify, negative carrier values move toward |carrier|: carrier -0.6 at
            // rectify 0.5 gives -0.6 + 1.2*0.5 = 0.0. Positive carrier values are untouched.
            return carrier + ((MathF.Abs(carrier) - carrier) * rectify);
        }

        if (rectify < 0f)
        {
            // Mirror case: positive values move toward -|carrier|, negative values stay, so -1
            // gives an inverted full-wave shape.
            return carrier + (((-MathF.Abs(carrier)) - carrier) * -rectify);
        }

        return carrier;
    }

    /// <summary>Descriptor: stereo audio in/out, four control inputs.</summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = new[] { "frequency", "bias" },
        Ports = new[]
        {
            new PortDescriptor
            {
                Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f,
            },
            new PortDescriptor
            {
                Id = "inR",
                Name = "In R",
                Direction = PortDirection.Input,
                Rate = PortRate.Audio,
                Min = -1f,
                Max = 1f,
            },
            new PortDescriptor
            {
                Id = "frequency",
                Name = "Frequency",
                Direction = PortDirection.Input,
                Rate = PortRate.Control,
                Default = DefaultFrequency,
                Min = MinFrequency,
                Max = MaxFrequency,
                Kind = PortKind.Hertz,
            },
            new PortDescriptor
            {
                Id = "bias",
                Name = "Bias",
                Direction = PortDirection.Input,
                Rate = PortRate.Control,
                Default = 0f,
                Min = 0f,
                Max = 1f,
                Kind = PortKind.Level,
                Unit = ValueUnit.Fraction,
            },
            new PortDescriptor
            {
                Id = "rectify",
                Name = "Rectify",
                Direction = PortDirection.Input,
                Rate = PortRate.Control,
                Default = 0f,
                Min = -1f,
                Max = 1f,
                Kind = PortKind.Generic,
                Unit = ValueUnit.Fraction,
            },
            new PortDescriptor
            {
                Id = "spread",
                Name = "Spread",
                Direction = PortDirection.Input,
                Rate = PortRate.Control,
                Default = 0f,
                Min = 0f,
                Max = 1f,
                Kind = PortKind.Level,
                Unit = ValueUnit.Fraction,
            },
            new PortDescriptor
            {
                Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f,
                Max = 1f,
            },
            new PortDescriptor
            {
                Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f,
                Max = 1f,
            },
        },
    };
}

/// <summary>Per-module-instance state. Its first render snaps the smoothed values rather than
/// treating the jump as a glide.</summary>
public sealed class RingMod2State
{
    private readonly double _sampleRate;
    private double _phase;
    private OnePoleSmoother _logFrequency;
    private OnePoleSmoother _bias;
    private OnePoleSmoother _rectify;
    private OnePoleSmoother _spread;
    private bool _primed;

    public RingMod2State(int sampleRate)
    {
        _sampleRate = sampleRate;
        const float timeMs = RingMod2Module.SmoothingMs;
        // The frequency smoother starts at log2 of the default, matching how targets are set
        // during render.
        _logFrequency = new OnePoleSmoother(timeMs, sampleRate, MathF.Log2(RingMod2Module.DefaultFrequency));
        _bias = new OnePoleSmoother(timeMs, sampleRate, 0f);
        _rectify = new OnePoleSmoother(timeMs, sampleRate, 0f);
        _spread = new OnePoleSmoother(timeMs, sampleRate, 0f);
    }

    /// <summary>Returns the phase to 0 and drops the priming flag.</summary>
    public void Reset()
    {
        // Clearing the flag makes the next render snap rather than glide, and the phase restarts
        // at zero.
        _primed = false;
        _phase = 0d;
    }

    public void Render(
        float frequency,
        float bias,
        float rectify,
        float spread,
        float[] inL,
        float[] inR,
        int count,
        float[] outL,
        float[] outR)
    {
        // Non-finite control values fall back to the defaults and the rest are clamped to the
        // descriptor ranges, so NaN or infinity never reaches the smoothers or the phase.
        frequency = float.IsFinite(frequency)
            ? Math.Clamp(frequency, RingMod2Module.MinFrequency, RingMod2Module.MaxFrequency)
            : RingMod2Module.DefaultFrequency;
        bias = float.IsFinite(bias) ? Math.Clamp(bias, 0f, 1f) : 0f;
        rectify = float.IsFinite(rectify) ? Math.Clamp(rectify, -1f, 1f) : 0f;
        spread = float.IsFinite(spread) ? Math.Clamp(spread, 0f, 1f) : 0f;

        if (!_primed)
        {
            _primed = true;
            // On the first render (or after Reset) jump straight to the requested values so the
            // module doesn't glide up from the constructor defaults.
            _logFrequency.Snap(MathF.Log2(frequency));
            _bias.Snap(bias);
            _rectify.Snap(rectify);
            _spread.Snap(spread);
        }
        else
        {
            // Frequency is smoothed as log2(Hz), so equal times cover equal musical intervals: 220
            // to 880 Hz moves two octaves along a straight line.
            _logFrequency.SetTarget(MathF.Log2(frequency));
            _bias.SetTarget(bias);
            _rectify.SetTarget(rectify);
            _spread.SetTarget(spread);
        }

        // Fast path: once Bias is settled at exactly 1.0, each side's modulation
        // collapses to a constant 1.0 and the output is the input.
        if (_bias.IsSettled && _bias.Current == 1f && _logFrequency.IsSettled)
        {
            Array.Copy(inL, outL, count);
            Array.Copy(inR, outR, count);
            // Advance the phase by the samples skipped here so the carrier stays continuous when
            // Bias later leaves 1.0. Frequency is settled, so one multiply covers the block: 512
            // samples at 440 Hz and 48 kHz advance 4.69 cycles, leaving 0.69.
            _phase = (_phase + (count * Math.Pow(2d, _logFrequency.Current) / _sampleRate)) % 1d;
            return;
        }

        for (int i = 0; i < count; i++)
        {
            double frequencyHz = Math.Pow(2d, _logFrequency.Next());
            float biasValue = _bias.Next();
            float rectifyValue = _rectify.Next();
            float spreadValue = _spread.Next();

            double phaseRadians = Math.Tau * _phase;
            float carrierLeft = RingMod2Module.Shape(
                (float)Math.Sin(phaseRadians),
                rectifyValue);
            float carrierRight = RingMod2Module.Shape(
                (float)Math.Sin(phaseRadians + (Math.PI * spreadValue)),
                rectifyValue);

            // Bias blends the shaped carrier toward a constant 1: at 0.5 a carrier of -1 gives 0.0
            // and +1 gives 1.0, so the modulation spans [2*bias-1, 1] and never exceeds 1.
            float modLeft = biasValue + (((1f - biasValue) * carrierLeft));
            float modRight = biasValue + (((1f - biasValue) * carrierRight));

            outL[i] = inL[i] * modLeft;
            outR[i] = inR[i] * modRight;

            // One phase step per sample at the smoothed frequency. Because Frequency is at most
            // 10240 Hz, one step stays below a cycle at common rates, so a single subtraction
            // keeps phase in [0,1).
            _phase += frequencyHz / _sampleRate;
            if (_phase >= 1d)
            {
                _phase -= 1d;
            }
        }
    }
}
