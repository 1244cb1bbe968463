/*
 * Implements a stereo phaser and the math for drawing its sweep. Phaser2Module holds the ranges,
 * the port layout and pure functions: StagesFor maps the order choice to a stage count, and
 * ResponseDb gives a closed-form response that SweepDisplay evaluates at any LFO phase.
 * Phaser2State runs the audio. Each block, Render clamps the controls and snaps or retargets its
 * smoothers. Each sample, it steps one LFO (free or locked to the song clock), turns the smoothed
 * log2 centre and depth into left and right corners, and feeds each channel's previous wet sample
 * back into Chain. The first Render after construction or Reset snaps every smoother instead of
 * gliding.
 */
using System.Collections.Generic;
using Selbevex.Audio.Dsp;
using Selbevex.Core;
using MF = System.MathF;

namespace Selbevex.Audio;

/// <summary>A phaser that can be told which part of the spectrum to work on (issue #84).</summary>
/// <remarks>
/// <para>
/// Both channels use the same LFO and the same corner-frequency arithmetic, but the right
/// sweep can be offset from the left around the circle by up to 180 degrees (`spread`).
/// The LFO runs free or locks to the song's tempo.
/// </para>
/// <para>
/// The centre is smoothed in log-frequency. Each channel's corner is clamped before
/// `tan()`, so extreme modulation cannot drive the stage coefficient into a non-finite
/// value. A change of order crossfades from the old stage count to the new one.
/// </para>
/// </remarks>
public static class Phaser2Module
{
    public const string TypeId = "fx.phaser2";
    public const int MaxStages = 12;
    public const float CentreMin = 20f, CentreMax = 20000f, CentreDefault = 700f;
    public const float RateMin = 0.01f, RateMax = 20f, RateDefault = 0.25f;
    /// <summary>Octaves of sweep either way at depth 1.</summary>
    public const float DepthOctaves = 3f;
    /// <summary>
    /// Feedback is clamped to [-1, 1] and then scaled by this, so the loop gain magnitude is at
    /// most 0.95; in ResponseDb this keeps |1 - fb·P| at 0.05 or more.
    /// </summary>
    public const float FeedbackCeiling = 0.95f;
    /// <summary>
    /// Index 1 in OrderChoices, which StagesFor turns into 4 stages, the same count Phaser2State
    /// starts with.
    /// </summary>
    public const int DefaultOrder = 1;
    public static readonly string[] OrderChoices = ["2", "4", "6", "8", "10", "12"];

    /// <summary>
    /// Rounds the index to nearest, clamps it to the six choices and returns 2·(index+1): 2.4
    /// rounds to 2 and gives 6 stages, a negative value gives 2, anything past 5 gives MaxStages.
    /// </summary>
    public static int StagesFor(float orderIndex)
    {
        int clamped = Math.Clamp((int)MF.Round(orderIndex), 0, OrderChoices.Length - 1);
        return 2 * (clamped + 1);
    }

    /// <summary>The corner one channel of the sweep sits on at this phase. Pure function of params and phase.</summary>
    public static float Corner(float centre, float depth, double phase)
        => centre * MF.Pow(2f, Math.Clamp(depth, 0f, 1f) * DepthOctaves
                                   * (float)Math.Sin(phase * (2.0 * Math.PI)));

    /// <summary>
    /// Mix arrives as an argument while the other controls are read through the port callback;
    /// nothing here touches a Phaser2State.
    /// </summary>
    public static SweepDisplay SweepDisplay(Func<string, float> port, float mix)
    {
        // One complex transfer path with the current order, centre/depth modulation,
        // feedback, and wet/dry mix. No audio reaches the UI.
        float centre = Math.Clamp(port("centre"), CentreMin, CentreMax);
        float depth  = Math.Clamp(port("depth"), 0f, 1f);
        // Left unclamped here because ResponseDb clamps it and applies FeedbackCeiling itself.
        float feedback = port("feedback");
        int stages = StagesFor(port("order"));
        // Passed as a fraction of a cycle, 0 to 0.5, matching the 0 to π radian offset Render adds
        // to the right channel's phase.
        float spread = Math.Clamp(port("spread"), 0f, 1f) * 0.5f;
        // The curve for any LFO phase is rebuilt through Corner, so the display can show any point
        // of the sweep without running audio.
        Func<double,double,float> response = (hz, phase)
            => ResponseDb(hz, Corner(centre, depth, phase), stages, feedback, mix);
        Func<double, IReadOnlyList<SweepMarker>> markers = phase => [new SweepMarker(Corner(centre, depth, phase), 1f)];
        // Phase 0.75 puts sin at -1 and 0.25 at +1, so these are the lowest and highest corners:
        // centre 700 and depth 0.5 give about 247 Hz and 1980 Hz.
        return new SweepDisplay(response,
            Corner(centre, depth, 0.75),
            Corner(centre, depth, 0.25),
            markers,
            $"{stages} stages  ·  {ValueUnits.Format(ValueUnit.Hertz, centre)}  ·  "
                   + ModulationDisplays.EachWay(depth * DepthOctaves),
            spread);
    }

    /// <summary>
    /// Bilinear-warped frequencies give each first-order allpass a phase of -2·atan(ω/ω0). The
    /// summed phase P then goes through P/(1 - fb·P) for feedback and is blended with the dry path
    /// as (1-m) + m·H.
    /// </summary>
    public static float ResponseDb(double hz, float corner, int stages, float feedback,
                                   float mix, double sampleRate = 48000.0)
    {
        // Staying just under half the sample rate keeps the tan argument below π/2, so omega stays
        // finite.
        double nyquist = sampleRate * 0.4999;
        double omega = Math.Tan(Math.PI * Math.Min(hz, nyquist) / sampleRate);
        // A corner of at least 1 Hz keeps omega0 positive for the division below.
        double omega0 = Math.Tan(Math.PI * Math.Clamp(corner, 1.0, nyquist) / sampleRate);
        // At hz equal to the corner, atan(1) is π/4. Two stages give -π, so P is -1, and with fb 0
        // and mix 0.5 the sum is zero, a full notch. Four stages give -2π, so P is 1 and the
        // result is 0 dB.
        double stageAngle = -2.0 * stages * Math.Atan(omega / omega0);
        double pr = Math.Cos(stageAngle), pi = Math.Sin(stageAngle);
        double fb = Math.Clamp((double)feedback, -1.0, 1.0) * FeedbackCeiling;
        double dr = 1.0 - fb * pr, di = -fb * pi;
        double denom = dr * dr + di * di;
        // Complex division P·conj(d)/|d|² written out in real and imaginary parts.
        double hr = (pr * dr + pi * di) / denom;
        double hi = (pi * dr - pr * di) / denom;
        double m = Math.Clamp((double)mix, 0.0, 1.0);
        double wr = (1.0 - m) + m * hr, wi = m * hi;
        // The floor turns an exact cancellation into -120 dB instead of negative infinity.
        return (float)(10.0 * Math.Log10(Math.Max(1e-12, wr * wr + wi * wi)));
    }

    /// <summary>
    /// Used as the division port's default choice.
    /// </summary>
    public static readonly int DefaultDivision = Array.IndexOf(
        TempoDivision.Standard, new TempoDivision(1, 1, NoteFeel.Straight));
    /// <summary>
    /// Kept in the order of TempoDivision.Standard, so a choice index names the entry at that
    /// index.
    /// </summary>
    public static readonly string[] DivisionLabels = Array.ConvertAll(
        TempoDivision.Standard, d => d.Label);
    /// <summary>
    /// Choices for the sync port; Render treats any value of 0.5 or more as On.
    /// </summary>
    private static readonly string[] OffOn = ["Off", "On"];

    /// <summary>Registered by app/plugin manifests as `fx.phaser2`.</summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["rate", "depth", "feedback"],
        Meters =
        [
            new MeterDescriptor { Id = "out", Name = "Output", Kind = MeterKind.LevelDb,
                                  FloorDb = -60, Source = MeterSource.Output },
        ],
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input,
                                 Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input,
                                 Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "order", Name = "Order", Direction = PortDirection.Input,
                                 Rate = PortRate.Control, Default = 1f, Min = 0f,
                                 Max = OrderChoices.Length - 1, Kind = PortKind.Choice,
                                 Choices = OrderChoices },
            new PortDescriptor { Id = "centre", Name = "Centre", Direction = PortDirection.Input,
                                 Rate = PortRate.Control, Default = 700f,
                                 Min = CentreMin, Max = CentreMax, Kind = PortKind.Hertz, Unit = ValueUnit.Hertz },
            new PortDescriptor { Id = "depth", Name = "Depth", Direction = PortDirection.Input,
                                 Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f,
                                 Kind = PortKind.Level, Unit = ValueUnit.Percent },
            new PortDescriptor { Id = "rate", Name = "Rate", Direction = PortDirection.Input,
                                 Rate = PortRate.Control, Default = 0.25f,
                                 Min = RateMin, Max = RateMax, Kind = PortKind.Hertz, Unit = ValueUnit.Hertz },
            new PortDescriptor { Id = "sync", Name = "Sync", Direction = PortDirection.Input,
                                 Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f,
                                 Kind = PortKind.Choice, Choices = OffOn },
            new PortDescriptor { Id = "division", Name = "Note", Direction = PortDirection.Input,
                                 Rate = PortRate.Control, Default = DefaultDivision, Min = 0f,
                                 Max = TempoDivision.Standard.Length - 1, Kind = PortKind.Choice,
                                 Choices = DivisionLabels },
            new PortDescriptor { Id = "spread", Name = "Spread", Direction = PortDirection.Input,
                                 Rate = PortRate.Control, Default = 0.25f, Min = 0f, Max = 1f,
                                 Kind = PortKind.Level, Unit = ValueUnit.Percent },
            new PortDescriptor { Id = "feedback", Name = "Feedback", Direction = PortDirection.Input,
                                 Rate = PortRate.Control, Default = 0.3f, Min = -1f, Max = 1f,
                                 Kind = PortKind.Generic, Unit = ValueUnit.Percent },
            new PortDescriptor { Id = "mix", Name = "Mix", Direction = PortDirection.Input,
                                 Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f,
                                 Kind = PortKind.Level, Unit = ValueUnit.Percent },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output,
                                 Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output,
                                 Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "phase", Name = "LFO phase", Direction = PortDirection.Output,
                                 Rate = PortRate.Audio, Min = 0f, Max = 1f },
        ],
    };
}

/// <summary>
/// Holds the allpass memories for every possible stage in both channels, one LFO shared by both,
/// the parameter smoothers and the last wet samples used for feedback.
/// </summary>
public sealed class Phaser2State
{
    /// <summary>
    /// Chain always runs all twelve stages, so stages beyond the current order keep their memory up
    /// to date and are already warm when the order grows.
    /// </summary>
    private const int Stages = Phaser2Module.MaxStages;
    private readonly float _sampleRate;
    /// <summary>
    /// At 48 kHz this is 21600 Hz; Chain's tan argument stays at or below 0.45π.
    /// </summary>
    private readonly float _maxCorner;
    private readonly float[] _stateL = new float[Stages];
    private readonly float[] _stateR = new float[Stages];
    private EffectLfo _lfo;
    /// <summary>
    /// The centre is smoothed as log2 Hz, so a glide moves evenly in octaves.
    /// </summary>
    private OnePoleSmoother _centreLog, _depth, _spread, _feedback, _mix;
    /// <summary>
    /// _stages is the count being faded in and _leaving the one fading out; they are equal once no
    /// change is pending.
    /// </summary>
    private int _stages, _leaving;
    private LinearRamp _fade;
    /// <summary>
    /// Previous wet samples, clamped to ±4, added to the next input as one-sample-delayed feedback.
    /// </summary>
    private float _lastL, _lastR;
    private bool _primed;

    public Phaser2State(int sampleRate)
    {
        _sampleRate = sampleRate;
        _maxCorner = sampleRate * 0.45f;
        _lfo = new EffectLfo(sampleRate);
        _centreLog = new OnePoleSmoother(30f, sampleRate, MathF.Log2(Phaser2Module.CentreDefault));
        _depth = new OnePoleSmoother(30f, sampleRate, 0);
        _spread = new OnePoleSmoother(30f, sampleRate, 0);
        _feedback = new OnePoleSmoother(20f, sampleRate, 0);
        _mix = new OnePoleSmoother(15f, sampleRate, 0);
        _fade = new LinearRamp(30f, sampleRate, 1f);
        _stages = 4; _leaving = 4;
    }

    public double Phase => _lfo.Phase;
    public bool IsQuiet => true;

    public void Reset()
    {
        // Clearing _primed makes the next Render snap the smoothers and stage count rather than
        // glide from values left before the reset.
        Array.Clear(_stateL); Array.Clear(_stateR);
        _lfo.Reset(); _lastL = _lastR = 0; _primed = false;
    }

    public void Render(float order, float centre, float depth, float rateHz,
                       float sync, float division, float spread, float feedback, float mix,
                       SongClock clock, float[] inL, float[] inR, int count,
                       float[] outL, float[] outR, float[] phaseOut)
    {
        int stages = Phaser2Module.StagesFor(order);
        float logCentre = MathF.Log2(Math.Clamp(centre, Phaser2Module.CentreMin,
                                                        Phaser2Module.CentreMax));
        depth = Math.Clamp(depth, 0f, 1f);
        spread = Math.Clamp(spread, 0f, 1f);
        // Feedback is scaled before smoothing, so the smoother works in the already limited range.
        feedback = Math.Clamp(feedback, -1f, 1f) * Phaser2Module.FeedbackCeiling;
        mix = Math.Clamp(mix, 0f, 1f);

        if (!_primed)                 // first block lands exactly — no slew from the snapshot
        {
            _primed = true;
            _centreLog.Snap(logCentre); _depth.Snap(depth); _spread.Snap(spread);
            _feedback.Snap(feedback); _mix.Snap(mix);
            // With the fade at 1, Chain takes its new-only branch straight away.
            _stages = _leaving = stages; _fade.Snap(1f);
        }
        else
        {
            _centreLog.SetTarget(logCentre); _depth.SetTarget(depth); _spread.SetTarget(spread);
            _feedback.SetTarget(feedback); _mix.SetTarget(mix);
            if (stages != _stages)    // a stage changes where the notches are, so it crossfades
            {
                // A change before the fade ends restarts it: the count that was fading in becomes
                // _leaving and the ramp starts again from 0.
                _leaving = _stages; _stages = stages;
                _fade.Snap(0f); _fade.SetTarget(1f);
            }
        }

        bool locked = sync >= 0.5f;
        // Free-running step is in cycles per frame: 0.25 Hz at 48000 gives about 5.2e-6, a sweep
        // every 192000 frames; the rate is clamped to 0 to 40 Hz.
        double step; double cycleFrames = 0;
        if (locked)
        {
            cycleFrames = EffectLfo.CycleFrames(division, clock.FramesPerBeat);
            // A cycle length of zero or less gives a step of 0.
            step = cycleFrames > 0 ? 1.0 / cycleFrames : 0;
        }
        else step = Math.Clamp(rateHz, 0f, 40f) / _sampleRate;

        // The warp is π·fc/fs, and Chain takes its tan, the same prewarp ResponseDb uses for
        // omega0.
        float sweepCoeff = MathF.PI / _sampleRate;
        for (int n = 0; n < count; n++)
        {
            // When locked, each frame passes its own song position, clock.Frame + n, so the LFO
            // follows the song.
            double lfo = locked
                ? _lfo.StepLocked(step, EffectLfo.SongPhase(clock.Frame + n, cycleFrames))
                : _lfo.StepFree(step);

            float smoothedLogCentre = _centreLog.Next();
            float modOctaves = _depth.Next() * Phaser2Module.DepthOctaves;
            float spreadPhase = _spread.Next() * MathF.PI;   // up to 180 degrees
            float fb = _feedback.Next();
            float m = _mix.Next();
            float fade = _fade.Next();

            float phaseL = (float)(lfo * (2.0 * Math.PI));
            float phaseR = phaseL + spreadPhase;
            // The clamp bounds extreme settings: centre 20000 Hz at depth 1 reaches 160000 Hz and
            // is held at 21600 Hz at 48 kHz, while centre 20 Hz at depth 1 gives 2.5 Hz and is
            // raised to 10.
            float cutoffL = Math.Clamp(
                MathF.Pow(2f, smoothedLogCentre
                             + modOctaves * MathF.Sin(phaseL)),
                MinCornerHz, _maxCorner);
            float cutoffR = Math.Clamp(
                MathF.Pow(2f, smoothedLogCentre
                             + modOctaves * MathF.Sin(phaseR)),
                MinCornerHz, _maxCorner);
            float warpL = cutoffL * sweepCoeff;
            float warpR = cutoffR * sweepCoeff;

            float x = inL[n], y = inR[n];
            float wetL = Chain(_stateL, x + fb * _lastL, warpL, fade);
            float wetR = Chain(_stateR, y + fb * _lastR, warpR, fade);
            // The clamp limits what can circulate through the feedback path; flushing keeps tiny
            // decaying values from persisting.
            _lastL = DenormalGuard.Flush(Math.Clamp(wetL, -4f, 4f));
            _lastR = DenormalGuard.Flush(Math.Clamp(wetR, -4f, 4f));

            // Linear blend: mix 0 passes the input, 1 passes the wet chain alone.
            outL[n] = x + (wetL - x) * m;
            outR[n] = y + (wetR - y) * m;
            // The phase output is optional, and the LFO value is written only when a buffer is
            // supplied.
            if (phaseOut != null) phaseOut[n] = (float)lfo;
        }
    }

    private const float MinCornerHz = 10f;

    /// <summary>Run the sample through the configured stages, returning old/new chains mixed by `blend`.</summary>
    private float Chain(float[] state, float x, float warped, float blend)
    {
        // k is the prewarped corner and a = k/(1+k) the one-pole gain shared by every stage for
        // this sample.
        float k = MF.Tan(warped);
        float a = k / (1f + k);

        float src = x, afterOld = 0f, afterNew = 0f;
        for (int s = 0; s < Stages; s++)
        {
            // Each stage is a one-pole low-pass: y is its output, the memory advances to y + v,
            // and the allpass output is 2y - src.
            float v = (src - state[s]) * a;
            float y = v + state[s];
            state[s] = DenormalGuard.Flush(y + v);
            src = y - (src - y);
            // Taps the running signal right after the new and old stage counts, while the loop
            // still runs on to the last stage.
            if (s + 1 == _stages) afterNew = src;
            if (s + 1 == _leaving) afterOld = src;
        }
        // Going from 4 to 8 stages at blend 0.25 yields 0.75 of the 4-stage output plus 0.25 of
        // the 8-stage output.
        return blend >= 1f ? afterNew : afterOld + (afterNew - afterOld) * blend;
    }
}
