/*
 * Renders one voice: an oscillator with a linear ADSR envelope, driven by control inputs given per
 * tick. RenderSpan walks sample frames and maps each frame to a tick. When the tick changes, it
 * applies gate and trigger changes. It then steps the envelope, interpolates pitch across the tick
 * and writes sine, saw or square scaled by level, velocity and gain. Envelope stage, level, phase
 * and the last tick persist across calls. Reset returns the voice to idle.
 */
namespace Selbevex.Audio;

using System;
using Selbevex.Core;

// Synthesised in-process where the mixer asks for sound.
public sealed class BasicSynth
{
    public const string TypeId = "synth.basic";
    // Port indices into the inputs array, in descriptor order.
    public const int InPitch = 0, InGate = 1, InTrigger = 2, InWave = 3,
                     InAttack = 4, InDecay = 5, InSustain = 6, InRelease = 7, InGain = 8;
    /// <summary>
    /// Equals the number of input ports in Descriptor. The In* constants index those ports in the
    /// same order.
    /// </summary>
    public const int InputCount = 9;
    static readonly string[] WaveChoices = ["Sin", "Saw", "Sqr"];

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        Ports = [
            new PortDescriptor { Id = "pitch",   Name = "Pitch",    Direction = PortDirection.Input, Rate = PortRate.Control, Default = 60f,  Min = 0f, Max = 127f, Kind = PortKind.Pitch },
            new PortDescriptor { Id = "gate",    Name = "Gate",     Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f,   Min = 0f, Max = 1f, Kind = PortKind.Gate },
            new PortDescriptor { Id = "trigger",    Name = "Trigger",     Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f,   Min = 0f, Max = 1f, Kind = PortKind.Gate },
            new PortDescriptor { Id = "wave",    Name = "Waveform", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f,   Min = 0f, Max = 2f, Kind = PortKind.Choice, Choices = WaveChoices },
            new PortDescriptor { Id = "attack",  Name = "Attack",   Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.005f, Min = 0f, Max = 10f, Kind = PortKind.Seconds },
            new PortDescriptor { Id = "decay",   Name = "Decay",    Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.05f,  Min = 0f, Max = 10f, Kind = PortKind.Seconds },
            new PortDescriptor { Id = "sustain", Name = "Sustain",  Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.8f,  Min = 0f, Max = 1f,  Kind = PortKind.Level },
            new PortDescriptor { Id = "release", Name = "Release", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.1f, Min = 0f, Max = 10f, Kind = PortKind.Seconds },
            new PortDescriptor { Id = "gain",  Name = "Gain",      Direction = PortDirection.Input,  Rate = PortRate.Control, Default = 0.5f,  Min = 0f, Max = 1f,  Kind = PortKind.Level },
            new PortDescriptor { Id = "outL",  Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio },
            new PortDescriptor { Id = "outR",  Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio },
        ],
    };

    /// <summary>
    /// Sets both the envelope step sizes and the phase increment per sample.
    /// </summary>
    readonly int _sampleRate;
    Stage _stage = Stage.Idle;
    double _level;
    double _phase;
    double _cachedPhaseInc;
    float _velocity = 1f;
    /// <summary>
    /// Starts at -1 so the first frame rendered always counts as a new tick.
    /// </summary>
    int _lastTick = -1;
    /// <summary>
    /// NaN never compares equal, so the first frame after construction or Reset always recomputes
    /// the phase increment.
    /// </summary>
    float _cachedPitch = float.NaN;

    public BasicSynth(int sampleRate) => _sampleRate = sampleRate;

    /// <summary>
    /// True only once release has finished or no note has started.
    /// </summary>
    public bool IsQuiet => _stage == Stage.Idle;

    public void Reset()
    {
        _stage = Stage.Idle;
        _level = 0.0;
        _phase = 0.0;
        _velocity = 1f;
        _lastTick = -1;
        _cachedPitch = float.NaN;
    }

    // inputs[port][tick]. Writes a mono span for one already-clipped (from, to) range.
    public void RenderSpan(float[][] inputs, int tickCount, int tickFrames, int from, int to, float[] mono)
    {
        var pitchIn = inputs[InPitch];
        var gate    = inputs[InGate];
        var trigger = inputs[InTrigger];
        var wave    = inputs[InWave];
        var attackIn = inputs[InAttack];
        var decayIn  = inputs[InDecay];
        var sustainIn = inputs[InSustain];
        var releaseIn = inputs[InRelease];
        var gain = inputs[InGain];
        for (int i = from; i < to; i++)
        {
            // Maps a frame to its tick, e.g. tickFrames 64 and i 130 give t 2. Frames past the
            // last tick are clamped to it.
            int t = i / tickFrames;
            if (t >= tickCount) t = tickCount - 1;
            // Gate and trigger are read once per tick, not once per frame.
            if (t != _lastTick) { _lastTick = t; ApplyTransition(gate[t], trigger[t]); }

            switch (_stage)
            {
                case Stage.Attack:
                    float a = attackIn[t];
                    // Linear rise: an attack of 0.01 s at 48000 Hz steps 1/480 per sample,
                    // reaching 1 after 480 samples. Zero or negative attack jumps straight to full
                    // level.
                    double atkStep = a <= 0f ? 1.0 : 1.0 / (a * _sampleRate);
                    _level += atkStep;
                    if (_level >= 1.0) { _level = 1.0; _stage = Stage.Decay; }
                    break;
                case Stage.Decay:
                    float s = sustainIn[t];
                    float d = decayIn[t];
                    // Falls from 1 to the sustain level over d seconds. Zero decay drops to
                    // sustain in one sample.
                    double decStep = d <= 0f ? 1.0 : (1.0 - s) / (d * _sampleRate);
                    _level -= decStep;
                    if (_level <= s) { _level = s; _stage = Stage.Sustain; }
                    break;
                case Stage.Sustain:
                    // Sustain follows the sustain input live, so turning it while a note is held
                    // changes the level at once.
                    _level = sustainIn[t];
                    break;
                case Stage.Release:
                    float r = releaseIn[t];
                    // The step is sized to fall from 1 to 0 in r seconds, so from a sustain level
                    // s the release lasts about s × r seconds.
                    double relStep = r <= 0f ? 1.0 : (1.0 / (r * _sampleRate));
                    _level -= relStep;
                    if (_level <= 0.0) { _level = 0.0; _stage = Stage.Idle; }
                    break;
            }
            // When idle, the output is zero and the phase does not advance.
            if (_stage == Stage.Idle) { mono[i - from] = 0f; continue; }

            int nextT = t + 1 < tickCount ? t + 1 : t;
            // The fraction through the current tick, e.g. i 96 with tickFrames 64 gives 0.5 of the
            // way from tick 1 to tick 2. On the last tick nextT equals t, so the pitch stays flat.
            float frac = (i - t * tickFrames) / (float)tickFrames;
            float pitch = pitchIn[t] + (pitchIn[nextT] - pitchIn[t]) * frac;
            if (pitch != _cachedPitch)
            {
                _cachedPitch = pitch;
                // Pitch is a MIDI note number in equal temperament: 69 gives 440 Hz and 81 gives
                // 880 Hz.
                double freq = 440.0 * Math.Pow(2.0, (pitch - 69.0) / 12.0);
                _cachedPhaseInc = freq / _sampleRate;
            }
            _phase += _cachedPhaseInc;
            // Keeps the phase in [0, 1) so the waveform formulas below stay in range.
            if (_phase >= 1.0) _phase -= Math.Floor(_phase);

            // The wave input is truncated to an int. 1 gives a saw and 2 a square; 0 and any other
            // value give a sine.
            float sample = (int)wave[t] switch
            {
                1 => (float)(2.0 * _phase - 1.0),
                2 => _phase < 0.5 ? 1f : -1f,
                _ => (float)Math.Sin(_phase * Math.PI * 2.0),
            };
            mono[i - from] = sample * (float)_level * _velocity * gain[t];
        }
    }

    /// <summary>
    /// A gate above zero starts a new attack only on a trigger or from idle, so a held gate does
    /// not retrigger. The gate value becomes the velocity. The level is not cleared, so a retrigger
    /// rises from wherever the envelope is. A gate at zero sends attack, decay or sustain into
    /// release.
    /// </summary>
    private void ApplyTransition(float gate, float trigger)
    {
        if (gate > 0f)
        {
            if (trigger > 0f || _stage == Stage.Idle)
            {
                _stage = Stage.Attack; _velocity = gate;
            }
        }
        else if (_stage is Stage.Attack or Stage.Decay or Stage.Sustain)
        {
            _stage = Stage.Release;
        }
    }

    private enum Stage { Idle, Attack, Decay, Sustain, Release }
}
