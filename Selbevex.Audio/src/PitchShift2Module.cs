using System.Collections.Generic;
using Selbevex.Audio.Dsp;
using Selbevex.Core;
using MF = System.MathF;

namespace Selbevex.Audio;

/// <summary>Stereo-linked granular pitch shifting with an un-shifted dry lane (issue #84).</summary>
/// <remarks>
/// <para>
/// Both channels are shifted by the same two read taps, and the dry lane is delayed by the
/// same latency, so `mix` blends two aligned signals.
/// </para>
/// <para>
/// The taps are weighted by sin² and cos² of their shared phase, so the weights always sum
/// to one. The pitch ratio is smoothed in the log domain; jitter moves a tap's offset by at
/// most half a grain, and only when that tap wraps.
/// </para>
/// </remarks>
public static class PitchShift2Module
{
    public const string TypeId = "fx.pitchshift2";
    public const float PitchMin = -24f, PitchMax = 24f;
    public const float GrainMin = 0.005f, GrainMax = 0.1f, GrainDefault = 0.050f;

    /// <summary>Maximum read position plus Hermite-neighbour safety.</summary>
    public static int LatencyFrames(int sampleRate)
        => (int)Math.Ceiling(GrainMax * sampleRate) + 2;

    public static double Ratio(float semitones)
        => Math.Pow(2.0, Math.Clamp(semitones, PitchMin, PitchMax) / 12.0);

    /// <summary>
    /// The display always uses 48 kHz for the latency, whatever the engine's rate is.
    /// </summary>
    public static VoiceDisplay VoiceDisplay(Func<string, float> port)
    {
        // Two read taps half a cycle apart, each sweeping one grain around the lookahead.
        float latency = LatencyFrames(48000) / 48000f;
        float grain = Math.Clamp(port("grain"), GrainMin, GrainMax);
        float pitch = port("pitch");
        var tracks = new List<VoiceTrack>
        {
            new("A", false, latency - grain / 2f, latency + grain / 2f, (p, _) => latency + grain * (float)(p - 0.5)),
            new("B", true, latency - grain / 2f, latency + grain / 2f, (p, _) => latency + grain * (float)(((p + 0.5) % 1.0) - 0.5)),
        };
        string reading = $"{ValueUnits.Format(ValueUnit.Semitones, pitch)}  ·  grain {ValueUnits.Format(ValueUnit.Seconds, grain)}  ·  on time ({ValueUnits.Format(ValueUnit.Seconds, latency)} lookahead)";
        return new VoiceDisplay(latency, latency + GrainDefault, tracks, reading, false);
    }

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["pitch"],
        DeclaredLatencyFrames = (_, sampleRate) => LatencyFrames(sampleRate),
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
            new PortDescriptor { Id = "pitch", Name = "Pitch", Direction = PortDirection.Input,
                                 Rate = PortRate.Control, Default = 0f, Min = PitchMin, Max = PitchMax,
                                 Kind = PortKind.Generic, Unit = ValueUnit.Semitones },
            new PortDescriptor { Id = "jitter", Name = "Jitter", Direction = PortDirection.Input,
                                 Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f,
                                 Kind = PortKind.Level, Unit = ValueUnit.Percent },
            new PortDescriptor { Id = "grain", Name = "Grain", Direction = PortDirection.Input,
                                 Rate = PortRate.Control, Default = GrainDefault,
                                 Min = GrainMin, Max = GrainMax, Kind = PortKind.Seconds, Unit = ValueUnit.Seconds },
            new PortDescriptor { Id = "mix", Name = "Mix", Direction = PortDirection.Input,
                                 Rate = PortRate.Control, Default = 1f, Min = 0f, Max = 1f,
                                 Kind = PortKind.Level, Unit = ValueUnit.Percent },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output,
                                 Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output,
                                 Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "phase", Name = "Grain phase", Direction = PortDirection.Output,
                                 Rate = PortRate.Audio, Min = 0f, Max = 1f },
        ],
    };
}

public sealed class PitchShift2State
{
    private readonly FractionalDelayLine _lineL;
    private readonly FractionalDelayLine _lineR;
    private readonly int _latency;
    private readonly float _sampleRate;
    private OnePoleSmoother _logRatio, _grain, _jitter, _mix;
    /// <summary>
    /// The phase starts at 0.5, so tap A is at full weight with no offset and tap B (phase 0) is
    /// silent.
    /// </summary>
    private double _phase = 0.5;      // start half a cycle away from its wrap
    private float _offsetA, _offsetB;
    private uint _seed = 0x9E3779B9u;
    private bool _primed;

    public PitchShift2State(int sampleRate)
    {
        _sampleRate = sampleRate;
        _latency = PitchShift2Module.LatencyFrames(sampleRate);
        // The line is twice the latency plus 8, so a tap at latency + grain/2 + jitter (at most
        // latency + grain) never reads past the buffer.
        _lineL = new FractionalDelayLine(_latency * 2 + 8);
        _lineR = new FractionalDelayLine(_latency * 2 + 8);
        _logRatio = new OnePoleSmoother(20f, sampleRate, 0);
        _grain = new OnePoleSmoother(50f, sampleRate, PitchShift2Module.GrainDefault);
        _jitter = new OnePoleSmoother(20f, sampleRate, 0);
        _mix = new OnePoleSmoother(15f, sampleRate, 1f);
    }

    public int LatencyFrames => _latency;
    public double Phase => _phase;   // the read taps' common cycle
    public bool IsQuiet => true;

    public void Reset()
    {
        _lineL.Clear(); _lineR.Clear();
        _phase = 0.5; _offsetA = _offsetB = 0;
        _seed = 0x9E3779B9u; _primed = false;
    }

    public void Render(float pitch, float jitter, float grain, float mix,
                       float[] inL, float[] inR, int count,
                       float[] outL, float[] outR, float[] phaseOut)
    {
        float logRatio = (float)Math.Log2(PitchShift2Module.Ratio(pitch));
        grain = Math.Clamp(grain, PitchShift2Module.GrainMin, PitchShift2Module.GrainMax);
        jitter = Math.Clamp(jitter, 0f, 1f);
        mix = Math.Clamp(mix, 0f, 1f);

        if (!_primed)
        {
            _primed = true;
            _logRatio.Snap(logRatio);
            _grain.Snap(grain);
            _jitter.Snap(jitter);
            _mix.Snap(mix);
        }
        else
        {
            _logRatio.SetTarget(logRatio);
            _grain.SetTarget(grain);
            _jitter.SetTarget(jitter);
            _mix.SetTarget(mix);
        }

        float latency = _latency;

        for (int n = 0; n < count; n++)
        {
            // A zero log-ratio uses the exact ratio 1, so the taps stand still.
            float movingLogRatio = _logRatio.Next();
            // A log ratio of exactly zero uses 1.0 directly, so unison has a phase increment of
            // exactly 0 and no rounding drift.
            double ratio = movingLogRatio == 0f
                ? 1.0
                : Math.Pow(2.0, movingLogRatio);
            float smoothedGrain = _grain.Next() * _sampleRate;
            float jitterAmount = _jitter.Next();
            float m = _mix.Next();

            // Relative slope of the read taps is (1 - ratio), so the phase wraps
            // downward for up-shift, upward for down-shift, and is static at ratio 1.
            // Jitter moves a tap's offset only when that tap wraps.
            double prev = _phase;
            // The phase moves (1 - ratio) / grainFrames per sample. For example, an octave up
            // (ratio 2) with a 2400-frame grain gives -1/2400, one wrap per grain.
            _phase += (1.0 - ratio) / smoothedGrain;
            _phase -= Math.Floor(_phase);
            // A single step is far smaller than 0.5, so a jump of more than half a cycle can only
            // come from the floor wrap.
            if (Math.Abs(_phase - prev) > 0.5)        // this pointer wrapped
                _offsetA = NextJitter() * jitterAmount * smoothedGrain * 0.5f;
            else if ((prev < 0.5) != (_phase < 0.5))  // the other pointer wrapped
                _offsetB = NextJitter() * jitterAmount * smoothedGrain * 0.5f;

            double otherPhase = _phase + 0.5;
            otherPhase -= Math.Floor(otherPhase);
            float delayA = latency + smoothedGrain * (float)(_phase - 0.5) + _offsetA;
            float delayB = latency + smoothedGrain * (float)(otherPhase - 0.5) + _offsetB;
            // wA = sin²(pi*phase) and wB = cos² of the same angle, so the two weights always sum
            // to one. Each tap is silent at its own wrap.
            float wA = MF.Sin(MF.PI * (float)_phase); wA *= wA;
            float wB = 1f - wA;

            float x = inL[n], y = inR[n];
            _lineL.Write(x);
            _lineR.Write(y);
            // The dry lane is read at the same fixed latency the taps sweep around, so mix blends
            // two time-aligned signals.
            float dryL = _lineL.ReadInteger(_latency);
            float dryR = _lineR.ReadInteger(_latency);

            float wetL, wetR;
            // The second Hermite read is skipped only when wB is exactly zero, which happens at
            // phase 0.5.
            if (wB == 0f)              // tap B carries no weight
            {
                wetL = _lineL.ReadHermite(delayA);
                wetR = _lineR.ReadHermite(delayA);
            }
            else
            {
                wetL = wA * _lineL.ReadHermite(delayA) + wB * _lineL.ReadHermite(delayB);
                wetR = wA * _lineR.ReadHermite(delayA) + wB * _lineR.ReadHermite(delayB);
            }

            outL[n] = dryL + (wetL - dryL) * m;
            outR[n] = dryR + (wetR - dryR) * m;
            if (phaseOut != null) phaseOut[n] = (float)_phase;
        }
    }

    /// <summary>Tiny xorshift, deterministic from the seed Reset installs; output in [-1, 1].</summary>
    private float NextJitter()
    {
        _seed ^= _seed << 13;
        _seed ^= _seed >> 17;
        _seed ^= _seed << 5;
        // The seed is non-zero and xorshift never reaches zero from a non-zero state. Dividing by
        // 2^32-1 maps the output to [0, 1], and that is then scaled to [-1, 1].
        return (_seed / 4294967295f) * 2f - 1f;
    }
}
