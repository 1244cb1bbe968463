using System;
using Selbevex.Audio.Dsp;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A flanger with a tempo-lockable sweep: the rate is free in hertz, or locked to a note value of the
/// song's tempo through the Off / Sync / Note ports.
///
/// The centre and the depth are separate. <c>Centre</c> is where the sweep rests; <c>Depth</c> is the
/// octaves either way it travels, so the sweep is geometric and its edges are a ratio apart rather than a
/// number of samples apart.
///
/// The display marks, for any delay <c>T</c>, the frequency of the comb's first notch, <c>1/(2·T)</c>.
/// </summary>
public static class Flanger2Module
{
    public const string TypeId = "fx.flanger2";

    public const float DelayMin = 0.0001f;
    public const float DelayMax = 0.0100f;
    public const float DelayDefault = 0.002f;

    public const float RateMin = 0.01f;
    public const float RateMax = 20.0f;
    public const float RateDefault = 0.2f;

    public const float DepthOctaves = 3.0f;
    public const float FeedbackCeiling = 0.97f;

    public static readonly string[] ScrollChoices = ["Off", "Up", "Down"];
    public const int ScrollOff = 0;
    public const int ScrollUp = 1;
    public const int ScrollDown = 2;

    private static readonly string[] OffOn = ["Off", "On"];

    public static readonly int DefaultDivision = Array.IndexOf(TempoDivision.Standard, new TempoDivision(2, 1, NoteFeel.Straight));

    public static readonly string[] DivisionLabels =
        Array.ConvertAll(TempoDivision.Standard, d => d.Label);

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["rate", "depth", "feedback"],
        Meters = new[]
        {
            new MeterDescriptor { Id = "out", Name = "Output", Kind = MeterKind.LevelDb, FloorDb = -60.0f, Source = MeterSource.Output },
        },
        Ports = new[]
        {
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input,  Rate = PortRate.Audio, Min = -1.0f, Max = 1.0f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input,  Rate = PortRate.Audio, Min = -1.0f, Max = 1.0f },
            new PortDescriptor { Id = "delay", Name = "Delay", Direction = PortDirection.Input, Rate = PortRate.Control, Default = DelayDefault, Min = DelayMin, Max = DelayMax, Kind = PortKind.Seconds, Unit = ValueUnit.Seconds },
            new PortDescriptor { Id = "depth", Name = "Depth", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0.0f, Max = 1.0f, Kind = PortKind.Level, Unit = ValueUnit.Percent },
            new PortDescriptor { Id = "rate", Name = "Rate", Direction = PortDirection.Input, Rate = PortRate.Control, Default = RateDefault, Min = RateMin, Max = RateMax, Kind = PortKind.Hertz, Unit = ValueUnit.Hertz },
            new PortDescriptor { Id = "sync", Name = "Sync", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.0f, Min = 0.0f, Max = 1.0f, Kind = PortKind.Choice, Choices = OffOn },
            new PortDescriptor { Id = "division", Name = "Note", Direction = PortDirection.Input, Rate = PortRate.Control, Default = DefaultDivision, Min = 0.0f, Max = TempoDivision.Standard.Length - 1, Kind = PortKind.Choice, Choices = DivisionLabels },
            new PortDescriptor { Id = "feedback", Name = "Feedback", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = -1.0f, Max = 1.0f, Kind = PortKind.Generic, Unit = ValueUnit.Percent },
            new PortDescriptor { Id = "stereo", Name = "Stereo", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.25f, Min = 0.0f, Max = 1.0f, Kind = PortKind.Level, Unit = ValueUnit.Percent },
            new PortDescriptor { Id = "scroll", Name = "Scroll", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.0f, Min = 0.0f, Max = 2.0f, Kind = PortKind.Choice, Choices = ScrollChoices },
            new PortDescriptor { Id = "mix", Name = "Mix", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0.0f, Max = 1.0f, Kind = PortKind.Level, Unit = ValueUnit.Percent },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1.0f, Max = 1.0f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1.0f, Max = 1.0f },
            new PortDescriptor { Id = "phase", Name = "LFO phase", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = 0.0f, Max = 1.0f },
        },
    };

    /// <summary>
    /// The delay at one point of the sweep. <c>position</c> is −1…+1 — Depth octaves below the Centre
    /// at −1, the Centre at 0, Depth octaves above it at +1.
    /// </summary>
    public static float SweepDelay(float centre, float depth, float position)
        => centre * MathF.Pow(2.0f, Math.Clamp(depth, 0.0f, 1.0f) * DepthOctaves * position);

    /// <summary>Where the sweep is at a phase. Shared by the engine and the chart, so the curve the
    /// display records sweeps exactly as the wet path does.</summary>
    public static float SweepPosition(double phase) => (float)Math.Sin(phase * Math.Tau);

    /// <summary>
    /// Where the sweep is at a phase in a scroll mode: a linear ramp over one cycle, from +1 down to
    /// −1 in Up and from −1 up to +1 in Down.
    /// </summary>
    public static float ScrollPosition(double phase, int scroll)
        => scroll == ScrollDown ? (float)(2.0 * phase - 1.0) : (float)(1.0 - 2.0 * phase);

    /// <summary>
    /// How much a scrolling tap weighs at a phase: zero at the ends of the ramp, where the tap
    /// wraps, and one halfway through it. The copy half a cycle away takes the rest.
    /// </summary>
    public static float ScrollWeight(double phase)
    {
        // sin²(π·phase) gives 0 at phase 0 and 1, and 1 at phase 0.5. The copy at phase+0.5 gets
        // cos², so the two sum to one.
        float h = (float)Math.Sin(phase * Math.PI);
        return h * h;
    }

    /// <summary>
    /// The frequency, in hertz, of the first notch of a comb whose delay is
    /// <paramref name="delaySeconds"/> — its lowest and most audible one, at <c>1/(2T)</c>.
    /// </summary>
    public static double FirstNotchHz(float delaySeconds)
        => 0.5 / Math.Max(1e-6f, delaySeconds);

    public static SweepDisplay SweepDisplay(Func<string, float> port, float mix)
    {
        float centre = Math.Clamp(port("delay"), DelayMin, DelayMax);
        float depth = Math.Clamp(port("depth"), 0.0f, 1.0f);
        float feedback = port("feedback");

        // The scroll port is continuous, so it is rounded to the nearest choice and clamped, the
        // same way Render does it.
        int scroll = Math.Clamp((int)MathF.Round(port("scroll")), ScrollOff, ScrollDown);
        string note = "Centre " + ValueUnits.Format(ValueUnit.Seconds, centre, false) +
                      "  ·  " + ModulationDisplays.EachWay(depth * DepthOctaves);

        // In Off there is one tap. In scroll the curve follows whichever of the two taps weighs
        // more; the other sits half a cycle away, and both get a marker.
        float liveAt(double phase) => SweepDelay(centre, depth, scroll == ScrollOff
            ? SweepPosition(phase)
            : ScrollPosition(phase, scroll));

        return new SweepDisplay(
            response: (hz, phase) =>
            {
                // The curve switches to whichever tap weighs at least 0.5. At the midpoint it
                // jumps half a cycle, rather than following a tap through its wrap.
                if (scroll != ScrollOff)
                    phase = ScrollWeight(phase) >= 0.5f ? phase : (phase + 0.5) % 1.0;
                return ResponseDb(hz, liveAt(phase), feedback, mix);
            },
            centreHz: FirstNotchHz(SweepDelay(centre, depth, 1.0f)),
            centreInterpolated: FirstNotchHz(SweepDelay(centre, depth, -1.0f)),
            markers: scroll == ScrollOff
                ? phase => new[] { new SweepMarker(FirstNotchHz(liveAt(phase)), 1f) }
                : phase =>
                {
                    // The same half-cycle offset Wet uses, so each marker's weight matches how
                    // loud that tap is.
                    double translated = (phase + 0.5) % 1.0;
                    return new[]
                    {
                        new SweepMarker(FirstNotchHz(liveAt(phase)), ScrollWeight(phase)),
                        new SweepMarker(FirstNotchHz(liveAt(translated)), ScrollWeight(translated)),
                    };
                },
            note: note,
            curveMix: Math.Clamp(port("stereo"), 0.0f, 1.0f) * 0.5f);
    }

    /// <summary>
    /// 10·log₁₀ of the dry-plus-wet power transfer of this flanger, from its ports:
    /// <c>1 − mix + mix·H</c> with <c>H = e^{−jωT}/(1 − fb·e^{−jωT})</c>.
    /// </summary>
    public static float ResponseDb(double hz, float delaySeconds, float feedback, float mix)
    {
        // The same ±1 clamp and 0.97 ceiling as Render, so the chart never shows the infinite peak
        // that unity feedback would give.
        double fb = Math.Clamp(feedback, -1.0f, 1.0f) * FeedbackCeiling;
        double w = Math.Tau * hz * delaySeconds;
        double m = Math.Cos(w), s = Math.Sin(w);

        // 1/(1 − fb·(cos − i·sin))
        double den = 1.0 - fb * m;
        double denIm = -fb * s;
        double den2 = den * den + denIm * denIm;
        // This is e^{−jω}/(1 − fb·e^{−jω}), multiplied out over the denominator's squared
        // magnitude. With fb = 0 it reduces to cos − j·sin.
        double hRe = (m * den + s * denIm) / den2;
        double hIm = (s * den - m * denIm) / den2;

        double a = Math.Clamp(mix, 0.0f, 1.0f);
        double re = 1.0 - a + a * hRe;
        double im = a * hIm;

        // Floored at 1e-12 power, so a perfect notch reads −120 dB instead of negative infinity.
        return (float)(10.0 * Math.Log10(Math.Max(1e-12, re * re + im * im)));
    }
}

/// <summary>
/// Live state for <see cref="Flanger2Module"/>: a delay line per side, read at a delay set directly
/// from the LFO's phase, with feedback from the previous wet sample.
///
/// Tempo lock reads the song's clock, so the locked sweep is <em>positioned</em> from it rather than
/// accumulated.
/// </summary>
public sealed class Flanger2State(int sampleRate)
{
    private readonly float _sampleRate = sampleRate;
    /// <summary>
    /// Sized for the longest delay the sweep can reach, DelayMax at full depth and the top of the
    /// sweep (2^3 times DelayMax), plus a few samples of slack for the Hermite read. At 48 kHz that
    /// is ceil(0.08 · 48000) + 4 = 3844 samples.
    /// </summary>
    private readonly FractionalDelayLine _lineL = new((int)Math.Ceiling(Flanger2Module.SweepDelay(
        Flanger2Module.DelayMax, 1.0f, 1.0f) * sampleRate) + 4);
    private readonly FractionalDelayLine _lineR = new((int)Math.Ceiling(Flanger2Module.SweepDelay(
        Flanger2Module.DelayMax, 1.0f, 1.0f) * sampleRate) + 4);

    /// <summary>
    /// The LFO owns the phase. Both sides and the phase output are derived from it, so only the
    /// left side advances it.
    /// </summary>
    private EffectLfo _lfo = new(sampleRate);

    /// <summary>
    /// The smoothers start from defaults, but the first Render snaps them to the incoming values,
    /// so these start points are never heard.
    /// </summary>
    private OnePoleSmoother _delay = new(40.0f, sampleRate, Flanger2Module.DelayDefault);
    private OnePoleSmoother _depth = new(30.0f, sampleRate, 0.0f);
    private OnePoleSmoother _feedback = new(20.0f, sampleRate, 0.0f);
    private OnePoleSmoother _stereo = new(30.0f, sampleRate, 0.0f);
    private OnePoleSmoother _mix = new(15.0f, sampleRate, 0.0f);
    private int _mode;
    /// <summary>
    /// The mode being faded out. It only differs from _mode while _fade is below one.
    /// </summary>
    private int _leaving;
    private LinearRamp _fade = new(30.0f, sampleRate, 1.0f);
    private float _lastWetL;
    private float _lastWetR;
    private bool _primed;

    /// <summary>The sweep LFO's phase, exposed as the phase output.</summary>
    public double Phase => _lfo.Phase;

    public bool IsQuiet => true;

    /// <summary>
    /// Clears the lines and the feedback memory and re-arms priming, so the next Render snaps every
    /// smoother instead of gliding from stale values.
    /// </summary>
    public void Reset()
    {
        _lineL.Clear();
        _lineR.Clear();
        _lfo.Reset();
        _lastWetL = 0.0f;
        _lastWetR = 0.0f;
        _primed = false;
    }

    /// <param name="delay">seconds</param>
    /// <param name="depth">0..1 — how many octaves either way the sweep moves</param>
    /// <param name="rateHz">Hz, used while <paramref name="sync"/> is Off</param>
    /// <param name="sync">0 = free, ≥0.5 = tempo</param>
    /// <param name="division">a <see cref="TempoDivision.Standard"/> index, used while tempo-locked</param>
    /// <param name="feedback">−1..1, clamped back under a sub-unity feedback gain</param>
    /// <param name="stereo">0..1 — the right side's phase offset, up to half a cycle</param>
    /// <param name="scroll">0 = Off, 1 = Up, 2 = Down.</param>
    public void Render(
        float delay,
        float depth,
        float rateHz,
        float sync,
        float division,
        float feedback,
        float stereo,
        float scroll,
        float mix,
        SongClock clock,
        float[] inL, float[] inR, int count,
        float[] outL, float[] outR,
        float[]? phaseOut)
    {
        delay = Math.Clamp(delay, Flanger2Module.DelayMin, Flanger2Module.DelayMax);
        depth = Math.Clamp(depth, 0.0f, 1.0f);
        // The feedback is scaled here, before smoothing, so the smoothed value already sits within
        // ±0.97 and the loop gain stays below one.
        feedback = Math.Clamp(feedback, -1.0f, 1.0f) * Flanger2Module.FeedbackCeiling;
        stereo = Math.Clamp(stereo, 0.0f, 1.0f);
        mix = Math.Clamp(mix, 0.0f, 1.0f);
        int desiredMode = Math.Clamp((int)MathF.Round(scroll), Flanger2Module.ScrollOff, Flanger2Module.ScrollDown);

        // The first block after construction or Reset jumps straight to the control values, so it
        // does not ramp up from zero depth, mix or feedback.
        if (!_primed)
        {
            _primed = true;
            _delay.Snap(delay);
            _depth.Snap(depth);
            _feedback.Snap(feedback);
            _stereo.Snap(stereo);
            _mix.Snap(mix);
            _mode = desiredMode;
            _leaving = desiredMode;
            _fade.Snap(1.0f);
        }
        else
        {
            _delay.SetTarget(delay);
            _depth.SetTarget(depth);
            _feedback.SetTarget(feedback);
            _stereo.SetTarget(stereo);
            _mix.SetTarget(mix);
            // A mode change crossfades the old mode's output into the new one's over the fade.
            if (desiredMode != _mode)
            {
                _leaving = _mode;
                _mode = desiredMode;
                // Restarts the fade from zero even mid-fade, so a quick second change cuts the
                // earlier crossfade short instead of stacking a third mode.
                _fade.Snap(0.0f);
                _fade.SetTarget(1.0f);
            }
        }

        bool tempoLocked = sync >= 0.5f;
        double stepPerSample;
        double cycleFrames = 0.0;
        if (tempoLocked)
        {
            // For a locked sweep the cycle length comes from the note value and the song's frames
            // per beat, so the rate follows tempo changes.
            cycleFrames = EffectLfo.CycleFrames(division, clock.FramesPerBeat);
            // A cycle that isn't positive (or isn't a number) gives a zero step — never NaN.
            stepPerSample = cycleFrames > 0.0 ? 1.0 / cycleFrames : 0.0;
        }
        else
        {
            // The free rate is clamped to 40 Hz, twice the port's maximum, and to zero from below,
            // so a negative rate never runs the phase backwards.
            stepPerSample = Math.Clamp(rateHz, 0.0f, 40.0f) / _sampleRate;
        }

        for (int i = 0; i < count; i++)
        {
            // Locked mode takes the phase from the song frame, so a seek or loop lands on the
            // right point of the sweep. Free mode only accumulates.
            double phaseNow = tempoLocked
                ? _lfo.StepLocked(stepPerSample, EffectLfo.SongPhase(clock.Frame + i, cycleFrames))
                : _lfo.StepFree(stepPerSample);
            // The stereo offset is added through a copy rather than into _lfo.Phase, so the phase
            // output stays the left side's phase.
            float tapDelay = _delay.Next() * _sampleRate;
            // The depth is converted to octaves here, so 1.0 gives ±3 octaves around the centre
            // delay.
            float octaves = _depth.Next() * Flanger2Module.DepthOctaves;
            float feedbackNow = _feedback.Next();
            // The right side trails by up to half a cycle. With stereo at 1, the two sides sweep
            // in opposite directions.
            float sideOffset = _stereo.Next() * 0.5f;
            float mixNow = _mix.Next();
            float fade = _fade.Next();

            // Wrapped back into [0, 1) because ScrollPosition and ScrollWeight assume a phase
            // inside one cycle.
            double phaseR = phaseNow + sideOffset;
            phaseR -= Math.Floor(phaseR);

            float dryL = inL[i];
            float dryR = inR[i];

            // Written before the reads so the tap sees this sample. The feedback uses last
            // sample's wet, which gives a one-sample loop on top of the tap delay.
            _lineL.Write(dryL + feedbackNow * _lastWetL);
            _lineR.Write(dryR + feedbackNow * _lastWetR);

            float wetL = Wet(_lineL, _mode, phaseNow, tapDelay, octaves);
            float wetR = Wet(_lineR, _mode, phaseR, tapDelay, octaves);

            // A behaviour change settles over a set time rather than stepping — but only while one
            // is actually fading, so the comparison costs nothing in steady use.
            if (fade < 1.0f)
            {
                // Both modes read the same lines at the same phase, so the crossfade blends two
                // views of one signal and not two separate histories.
                float leavingL = Wet(_lineL, _leaving, phaseNow, tapDelay, octaves);
                float leavingR = Wet(_lineR, _leaving, phaseR, tapDelay, octaves);
                wetL = leavingL + (wetL - leavingL) * fade;
                wetR = leavingR + (wetR - leavingR) * fade;
            }

            // Fed back next sample, so bounded and flushed of denormals.
            _lastWetL = DenormalGuard.Flush(Math.Clamp(wetL, -4.0f, 4.0f));
            _lastWetR = DenormalGuard.Flush(Math.Clamp(wetR, -4.0f, 4.0f));

            // Mix 0 passes the dry input unchanged and mix 1 gives only the wet signal.
            outL[i] = dryL + (wetL - dryL) * mixNow;
            outR[i] = dryR + (wetR - dryR) * mixNow;

            if (phaseOut is not null)
                phaseOut[i] = (float)phaseNow;
        }
    }

    /// <summary>
    /// The wet signal of one side. In Off, one tap swept sinusoidally. In scroll, the ramped tap and
    /// a copy half a cycle behind it, crossfaded by <see cref="Flanger2Module.ScrollWeight"/> so
    /// neither is heard where it wraps.
    /// </summary>
    private static float Wet(FractionalDelayLine line, int mode, double phase, float centre, float octaves)
    {
        if (mode == Flanger2Module.ScrollOff)
        {
            float fixedDelay = centre * MathF.Pow(2.0f, octaves * Flanger2Module.SweepPosition(phase));
            return line.ReadHermite(fixedDelay);
        }

        // The second tap sits half a cycle away. Its weight, sin² of a phase shifted by π/2, is
        // the complement of the first tap's, so the two weights always sum to one.
        double fixedPhase = phase + 0.5; fixedPhase -= Math.Floor(fixedPhase);
        float liveDelay = centre * MathF.Pow(2.0f, octaves * Flanger2Module.ScrollPosition(phase, mode));
        float firedDelay = centre * MathF.Pow(2.0f, octaves * Flanger2Module.ScrollPosition(fixedPhase, mode));
        float weight = Flanger2Module.ScrollWeight(phase);
        return weight * line.ReadHermite(liveDelay)
             + (1.0f - weight) * line.ReadHermite(firedDelay);
    }
}
