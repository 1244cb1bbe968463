using System;
using Core = Selbevex.Core;
using Audio = Selbevex.Audio;

namespace Selbevex.Audio;

/// <summary>
/// A resonator: the input plus the input through a feedback comb whose lag is the pitch's period,
/// whose loop gain comes from the decay and whose loop low-pass comes from the timbre.
/// </summary>
/// <remarks>
/// <para>
/// The loop is one delay of <c>sampleRate / frequency</c> samples, a gain
/// <c>g = 10^(-3 / (decaySeconds * frequency))</c> - so the recirculation falls 60 dB over the
/// decay time - and a low-pass corner set by the timbre. The delay is read at a fractional
/// position through a first-order allpass reader, so the pitch can glide.
/// </para>
/// <para>
/// The input is injected into the loop scaled by <c>sqrt(1 - g^2)</c>.
/// </para>
/// </remarks>
public static class ResonatorModule
{
    /// <summary>
    /// The registry's type id.
    /// </summary>
    public const string TypeId = "fx.resonator";

    /// <summary>Lowest <c>pitch</c>, in fractional MIDI notes - 24 is 32.7 Hz.</summary>
    public const float NoteMin = 24;

    /// <summary>Highest <c>pitch</c>, in fractional MIDI notes - 96 is 2093 Hz.</summary>
    public const float NoteMax = 96;

    /// <summary><c>pitch</c>'s default, a fixed 48 = 65.4 Hz.</summary>
    public const float NoteDefault = 48;

    /// <summary>Shortest <c>decay</c>, in seconds.</summary>
    public const float DecayMin = 0.05f;

    /// <summary>Longest <c>decay</c>, in seconds.</summary>
    public const float DecayMax = 10;

    /// <summary><c>decay</c>'s default, in seconds.</summary>
    public const float DecayDefault = 1;

    /// <summary>Loop low-pass corner at <c>timbre</c> 0, in Hz.</summary>
    public const float DarkHz = 800;

    /// <summary>Loop low-pass corner at <c>timbre</c> 1, in Hz.</summary>
    public const float BrightHz = 18000;

    /// <summary>
    /// The note the resonator sounds. With <paramref name="keytrack"/> at or above 0.5 the
    /// incoming note's offset from middle C is added to <paramref name="key"/>; below that
    /// <paramref name="pitch"/> is used as it is.
    /// </summary>
    /// <remarks>
    /// The result is clamped to MIDI notes 12..120; the delay lines are sized for the lowest.
    /// </remarks>
    public static float Note(float pitch, float keytrack, float key) =>
        Math.Clamp(keytrack >= 0.5f ? key + (pitch - 60) : pitch, 12, 120);

    /// <summary>Converts a note to hertz at A = 440.</summary>
    public static float Hz(float note) => 440 * MathF.Pow(2, (note - 69) / 12);

    /// <summary>
    /// The loop filter's corner in Hz for a timbre. Geometric between <see cref="DarkHz"/> and
    /// <see cref="BrightHz"/>, so each step along the control is the same ratio rather than the
    /// same number of Hz.
    /// </summary>
    public static float LoopCornerHz(float timbre) => DarkHz * MathF.Pow(BrightHz / DarkHz, Math.Clamp(timbre, 0, 1));

    /// <summary>
    /// The loop gain that makes the decay control literal: the gain per pass of a loop at
    /// <paramref name="hz"/> such that the recirculation falls 60 dB in <paramref name="decay"/>
    /// seconds.
    /// </summary>
    public static float LoopGain(float hz, float decay) =>
        MathF.Pow(10, -3 / (Math.Max(DecayMin, decay) * Math.Max(1, hz)));

    /// <summary>
    /// The resonator's magnitude response in decibels at <paramref name="hz"/>: the comb with
    /// its one-pole loop low-pass in closed form, relative to the comb's gain at DC.
    /// </summary>
    public static float ResponseDb(double hz, float note, float decay, float timbre, double sampleRate = 48000)
    {
        // With 48000 Hz and note 48 (about 65.4 Hz) the loop gain per pass is 10^(-3/65.4), about
        // 0.9.
        double f = Hz(note);
        double g = LoopGain((float)f, decay);
        double corner = LoopCornerHz(timbre);
        double r = hz / corner;
        double lp = 1 / Math.Sqrt(1 + r * r);
        double phase = -2 * Math.PI * hz / f - Math.Atan(r);
        double mag = g * lp;
        double h = 1 - mag * Math.Cos(phase), k = -mag * Math.Sin(phase);
        double em = 1 / Math.Sqrt(h * h + k * k);
        // Normalised against the comb's gain at DC, 1/(1-g).
        double egDc = 1 / (1 - g);
        // Flooring at 1e-9 keeps Log10 finite, so the result never drops below -180 dB.
        return (float)(20 * Math.Log10(Math.Max(1e-9, em / egDc)));
    }

    /// <summary>
    /// The curve a resonator's plate draws: its response at the current pitch, decay and timbre,
    /// with a steady marker at the fundamental and a caption for the tracking and the decay.
    /// </summary>
    public static SweepDisplay SweepDisplay(Func<string, float> port, float mix)
    {
        // The display uses the pitch port directly and ignores key, so a tracking resonator is
        // drawn at its untracked pitch.
        float note = Math.Clamp(port("pitch"), NoteMin, NoteMax);
        bool track = port("keytrack") >= 0.5f;
        float decay = port("decay"), timbre = port("timbre");
        float f0 = Hz(note);
        return new(
            (hz, _) => ResponseDb(hz, note, decay, timbre) + 12,
            f0, Math.Max(f0, LoopCornerHz(timbre)),
            _ => [new(f0, 1)],
            (track ? "follows the notes, " + NoteOffset(note) : Core.ValueUnits.Format(Core.ValueUnit.Hertz, note)) + "  ·  decay " + Core.ValueUnits.Format(Core.ValueUnit.Seconds, decay),
            0) { Static = true };
    }

    /// <summary>
    /// The caption's interval from middle C, in semitones.
    /// </summary>
    private static string NoteOffset(float pitch)
    {
        int semitones = (int)MathF.Round(pitch - 60);
        return semitones == 0 ? "in unison" : (semitones > 0 ? "+" : "") + semitones + " st";
    }

    /// <summary>
    /// Index 0 and 1 match the 0/1 values keytrack stores, which Note compares against 0.5.
    /// </summary>
    private static readonly string[] OffOn = { "Off", "On" };

    /// <summary>Resonator's self-description - what the plugin skin's controls bind to by port id.</summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = new[] { "pitch", "decay" },
        Meters = new[] { new MeterDescriptor { Id = "out", Name = "Output", Kind = MeterKind.LevelDb, FloorDb = -60, Source = MeterSource.Output } },
        Ports = new[]
        {
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1, Max = 1 },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1, Max = 1 },
            new PortDescriptor { Id = "pitch", Name = "Pitch", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = NoteDefault, Min = NoteMin, Max = NoteMax, Kind = PortKind.Pitch, Unit = Core.ValueUnit.Hertz },
            new PortDescriptor { Id = "keytrack", Name = "Keytrack", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0, Min = 0, Max = 1, Kind = PortKind.Choice,
                // The stored 0/1 - the picker writes them.
                Choices = OffOn },
            new PortDescriptor { Id = "key", Name = "Key", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 60, Min = 0, Max = 127, Kind = PortKind.Pitch },
            new PortDescriptor { Id = "decay", Name = "Decay", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = DecayDefault, Min = DecayMin, Max = DecayMax, Kind = PortKind.Seconds, Unit = Core.ValueUnit.Seconds },
            new PortDescriptor { Id = "intensity", Name = "Intensity", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0.5f, Min = 0, Max = 1, Kind = PortKind.Level, Unit = Core.ValueUnit.Percent },
            new PortDescriptor { Id = "timbre", Name = "Timbre", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0.5f, Min = 0, Max = 1, Kind = PortKind.Level, Unit = Core.ValueUnit.Percent },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1, Max = 1 },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1, Max = 1 },
        },
    };
}

/// <summary>
/// One resonator's realtime state: per-channel delay lines sized for the lowest note, allpass
/// readers, loop low-passes and parameter smoothers.
/// </summary>
public sealed class ResonatorState
{
    private readonly float _sampleRate;
    private readonly Audio.Dsp.FractionalDelayLine _lineL, _lineR;
    private Audio.Dsp.AllpassReader _readL, _readR;
    private Audio.Dsp.TptOnePole _toneL, _toneR;
    private Audio.Dsp.OnePoleSmoother _logHz, _decay, _intensity, _timbre;
    private float _lastL, _lastR;
    private bool _primed;
    private float _setCorner = -1;

    public ResonatorState(int sampleRate)
    {
        _sampleRate = sampleRate;
        // Sized for the period of note 12, the lowest that Note allows, plus slack for the
        // fractional reader: at 48000 Hz that is ceil(48000/16.35) + 8 = 2945.
        int capacity = (int)MathF.Ceiling(sampleRate / ResonatorModule.Hz(12)) + 8;
        _lineL = new(capacity);
        _lineR = new(capacity);
        // Pitch is smoothed in log2 Hz so a glide moves by equal intervals rather than equal
        // hertz.
        _logHz = new(20, sampleRate, MathF.Log2(ResonatorModule.Hz(ResonatorModule.NoteDefault)));
        _decay = new(30, sampleRate, ResonatorModule.DecayDefault);
        _intensity = new(15, sampleRate, 0);
        _timbre = new(30, sampleRate, 0.5f);
    }

    /// <summary>
    /// Always reported as quiet.
    /// </summary>
    public bool IsQuiet => true;

    public void Reset()
    {
        _lineL.Clear();
        _lineR.Clear();
        _readL.Reset();
        _readR.Reset();
        _toneL.Reset();
        _toneR.Reset();
        _lastL = 0;
        _lastR = 0;
        _primed = false;
    }
    public void Render(float pitch, float keytrack, float key, float decay, float intensity, float timbre,
        float[] inL, float[] inR, int count, float[] outL, float[] outR)
    {
        float note = ResonatorModule.Note(pitch, keytrack, key);
        float targetHz = ResonatorModule.Hz(note);
        float targetLog = MathF.Log2(targetHz);
        // Without this, the first block would glide in from the constructor defaults instead of
        // starting at the requested values.
        if (!_primed)
        {
            // First pass: every glide starts where the block says it is.
            _primed = true;
            _logHz.Snap(targetLog);
            _decay.Snap(decay = Math.Clamp(decay, ResonatorModule.DecayMin, ResonatorModule.DecayMax));
            _intensity.Snap(intensity = Math.Clamp(intensity, 0, 1));
            _timbre.Snap(timbre = Math.Clamp(timbre, 0, 1));
        }
        else
        {
            _logHz.SetTarget(targetLog);
            _decay.SetTarget(decay = Math.Clamp(decay, ResonatorModule.DecayMin, ResonatorModule.DecayMax));
            _intensity.SetTarget(intensity = Math.Clamp(intensity, 0, 1));
            _timbre.SetTarget(timbre = Math.Clamp(timbre, 0, 1));
        }
        // The corner is clamped under Nyquist with margin.
        float cornerCeiling = _sampleRate * 0.45f;
        for (int n = 0; n < count; n++)
        {
            float hz = MathF.Pow(2, _logHz.Next());
            float dec = _decay.Next();
            float wet = _intensity.Next();
            float corner = MathF.Min(ResonatorModule.LoopCornerHz(_timbre.Next()), cornerCeiling);
            // The filter coefficients are recomputed only when the smoothed corner changes, which
            // skips the work once the smoother settles.
            if (corner != _setCorner)
            {
                _setCorner = corner;
                _toneL.Set(Audio.Dsp.OnePoleMode.LowPass, corner, 0, _sampleRate);
                _toneR.Set(Audio.Dsp.OnePoleMode.LowPass, corner, 0, _sampleRate);
            }
            float lag = MathF.Max(1, _sampleRate / hz);
            float g = ResonatorModule.LoopGain(hz, dec);
            // The input's injection into the loop, sqrt(1 - g^2).
            float eg = MathF.Sqrt(MathF.Max(0, 1 - g * g));
            // The read lag is one sample short of the period, never below half a sample.
            float keep = MathF.Max(0.5f, lag - 1);

            // Read the delayed signal, low-pass it, scale it by the loop gain and write it back
            // together with the injected input.
            float x = inL[n], y = inR[n];
            float delayedL = _readL.Read(_lineL, keep), delayedR = _readR.Read(_lineR, keep);
            float reL = _toneL.ProcessLowPass(delayedL) * g;
            float reR = _toneR.ProcessLowPass(delayedR) * g;
            // Injection by sqrt(1-g^2) keeps the loop's steady-state power near the input's as g
            // nears 1, for example g 0.99 gives about 0.14.
            _lineL.Write(x * eg + reL);
            _lineR.Write(y * eg + reR);
            _lastL = DenormalGuard.Flush(delayedL);
            _lastR = DenormalGuard.Flush(delayedR);
            // The dry input plus the clamped resonance scaled by the intensity.
            outL[n] = wet == 0 ? x : x + Math.Clamp(delayedL, -4, 4) * wet;
            outR[n] = wet == 0 ? y : y + Math.Clamp(delayedR, -4, 4) * wet;
        }
    }
}
