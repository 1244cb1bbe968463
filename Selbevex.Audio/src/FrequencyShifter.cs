using System;
using Selbevex.Audio.Dsp;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>The frequency-shifter effect (<c>fx.freqshift</c>): every partial is moved up or down by a
/// constant number of Hz, which is <em>not</em> a pitch shift — that is why inharmonic tones go metallic.</summary>
public static class FrequencyShifterModule
{
    /// <summary>Stable type identifier.</summary>
    public const string TypeId = "fx.freqshift";

    /// <summary>The shift's full range is ±5 kHz; rendering clamps any wider value.</summary>
    public const float MaxShift = 5000f;

    /// <summary>The spread's full range: 100 Hz of left/right split.</summary>
    public const float MaxSpread = 100f;

    /// <summary>Shift and spread smoothing, in ms, so modulating them glides instead of clicking.</summary>
    public const float SmoothingMs = 10f;

    /// <summary>The dry↔wet crossfade window, in ms.</summary>
    public const float FadeMs = 5f;

    /// <summary>True when the module has anything to do — either knob off zero. Zero shift with a
    /// non-zero spread still produces a left/right split, so spread alone makes the module live.</summary>
    public static bool Active(float shift, float spread) => shift != 0f || spread != 0f;

    /// <summary>The descriptor.</summary>
    public static readonly ModuleDescriptor Descriptor = new ModuleDescriptor
    {
        TypeId = TypeId,
        PrimaryPorts = new[] { "shift" },
        Ports = new[]
        {
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "shift", Name = "Shift", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = -MaxShift, Max = MaxShift, Kind = PortKind.Generic, Unit = ValueUnit.Hertz },
            new PortDescriptor { Id = "spread", Name = "Spread", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = MaxSpread, Kind = PortKind.Generic, Unit = ValueUnit.Hertz },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        },
    };
}

/// <summary>DSP state for the frequency shifter: one ±90° <see cref="HilbertTransformer"/> and one
/// advancing oscillator phase per channel, with the control inputs smoothed so a modulated shift
/// glides rather than stepping.</summary>
public sealed class FrequencyShifterState
{
    private readonly double _sampleRate;
    private HilbertTransformer _hilbertL;
    private HilbertTransformer _hilbertR;
    private OnePoleSmoother _shift;
    private OnePoleSmoother _spread;
    private OnePoleSmoother _wet; // a 0..1 crossfade target
    private double _phaseL;
    private double _phaseR;
    private bool _primed;

    /// <summary>Create the DSP state for one instance.</summary>
    public FrequencyShifterState(int sampleRate)
    {
        _sampleRate = sampleRate;
        _shift = new OnePoleSmoother(FrequencyShifterModule.SmoothingMs, sampleRate);
        _spread = new OnePoleSmoother(FrequencyShifterModule.SmoothingMs, sampleRate);
        _wet = new OnePoleSmoother(FrequencyShifterModule.FadeMs, sampleRate);
    }

    /// <summary>Return to the unmodulated, dry state.</summary>
    public void Reset()
    {
        _primed = false;
        _hilbertL.Reset();
        _hilbertR.Reset();
        // Phases restart at zero, and the next Render snaps the smoothers because priming is
        // cleared.
        _phaseL = 0;
        _phaseR = 0;
    }

    /// <summary>Render one block.
    /// <para>The oscillator phases advance on every sample, also while the output is dry, so they
    /// never jump when the effect wakes up. The wet level is a <see cref="_wet"/> smoother:
    /// bypassing ramps it back to dry over the fade window, and switching back on ramps it up.</para>
    /// <para>Once the wet level has settled at exactly 0 the input is copied straight through.</para></summary>
    public void Render(float shift, float spread, float[] inL, float[] inR, int count, float[] outL, float[] outR)
    {
        // NaN or infinite control input falls back to 0 rather than reaching the smoothers, where
        // it would stay in their state for good.
        shift = float.IsFinite(shift) ? Math.Clamp(shift, -FrequencyShifterModule.MaxShift, FrequencyShifterModule.MaxShift) : 0f;
        // Spread is never negative, so the right channel always sits at or above the left one in
        // frequency.
        spread = float.IsFinite(spread) ? Math.Clamp(spread, 0f, FrequencyShifterModule.MaxSpread) : 0f;
        var wetTarget = FrequencyShifterModule.Active(shift, spread) ? 1f : 0f;
        // On the first block after construction or Reset the smoothers jump straight to their
        // targets, so a freshly started instance does not glide in from zero shift or fade in from
        // dry.
        if (!_primed)
        {
            _primed = true;
            _shift.Snap(shift);
            _spread.Snap(spread);
            _wet.Snap(wetTarget);
        }
        else
        {
            _shift.SetTarget(shift);
            _spread.SetTarget(spread);
            _wet.SetTarget(wetTarget);
        }

        // The dry path is chosen once per block, so the fade must finish reaching exactly 0 before
        // the copy-through starts; until then the blend below still runs with a tiny weight.
        var dry = _wet.IsSettled && _wet.Current == 0f;
        // Phase is kept in turns (0..1) rather than radians and converted to radians per sample.
        var rateScale = 1.0 / _sampleRate;  // Hz → turns-per-sample
        for (var n = 0; n < count; n++)
        {
            float l = inL[n], r = inR[n];
            // Both transformers are fed even on the dry path so their filter history matches the
            // input, and enabling the effect does not start from stale state.
            _hilbertL.Process(l, out var il, out var ql);
            _hilbertR.Process(r, out var ir, out var qr);

            var s = _shift.Next();
            // Halving here keeps the gap between channels equal to the full spread: 100 Hz spread
            // puts left 50 Hz below and right 50 Hz above the shift.
            var sp = _spread.Next() * 0.5f; // each side moves ±half the spread
            var w = _wet.Next();

            // The left side runs half the spread below the shift, the right side half above.
            var phL = 2 * Math.PI * _phaseL;
            var phR = 2 * Math.PI * _phaseR;
            var wl = HilbertTransformer.Rotate(il, ql, (float)Math.Cos(phL), (float)Math.Sin(phL));
            var wr = HilbertTransformer.Rotate(ir, qr, (float)Math.Cos(phR), (float)Math.Sin(phR));

            // Phases advance after the rotation, so sample n uses the phase accumulated from
            // samples 0..n-1. With shift 100 Hz, spread 20 Hz at 48 kHz, left advances 90/48000 =
            // 0.001875 turns per sample and right 110/48000 ≈ 0.00229.
            _phaseL += (s - sp) * rateScale;
            _phaseR += (s + sp) * rateScale;
            // Floor also wraps negative phases from a downward shift: -0.002 becomes 0.998.
            // Keeping the value small preserves double precision during long runs.
            _phaseL -= Math.Floor(_phaseL); // wrap into [0, 1), continuous in turns
            _phaseR -= Math.Floor(_phaseR);

            if (dry)
            {
                outL[n] = l;
                outR[n] = r;
            }
            else
            {
                // At full wet the rotated sample is used directly, skipping the blend arithmetic;
                // partial values crossfade linearly between input and shifted signal.
                outL[n] = w == 1f ? wl : l + (wl - l) * w;
                outR[n] = w == 1f ? wr : r + (wr - r) * w;
            }
        }
    }
}
