using System;
using System.Numerics;

namespace Selbevex.Audio;

/// <summary>
/// Runtime state for one <c>gen.wave</c> node: a phase accumulator and a one-entry pitch→increment
/// cache, per node. Phase continues across <see cref="Render"/> calls until <see cref="Reset"/>.
/// </summary>
internal sealed class WaveGenState
{
    private readonly int _sampleRate;

    private double _phase;                 // 0..1
    private double _cachedInc;             // cycles per sample for _cachedPitch
    /// <summary>
    /// NaN never compares equal, so the first sample after construction or Reset always computes a
    /// fresh increment.
    /// </summary>
    private float _cachedPitch = float.NaN;

    public WaveGenState(int sampleRate) => _sampleRate = sampleRate;

    public void Reset()
    {
        _phase = 0;
        _cachedPitch = float.NaN;
    }

    /// <summary>
    /// Audio render of the given <paramref name="wave"/> shape at <paramref name="pitchSamples"/> (MIDI note → Hz)
    /// into <paramref name="outBuf"/>, one sample per position from <paramref name="from"/> to <paramref name="to"/>.
    /// Phase arithmetic is sequential per sample.
    /// </summary>
    /// <param name="fmSamples">The FM modulator buffer (parallel to <paramref name="pitchSamples"/>) or <see langword="null"/> when
    /// <c>fmIn</c> is unconnected.</param>
    /// <param name="fmAmount"><c>fmAmount</c>'s 0..8 value (only read when <paramref name="fmSamples"/> is non-null): 1 = full-scale modulation, 8 → ±8 carrier cycles of swing at full modulator amplitude.</param>
    public void Render(
        float[] pitchSamples, float wave,
        float[]? fmSamples, float fmAmount,
        int from, int to, float[] outBuf)
    {
        // The cast truncates, so 1.7 selects Saw. Any index other than 1 or 2, including
        // negatives, falls to Sin.
        int shape = (int)wave;
        // An fmAmount of exactly 0 takes the unmodulated path even with fmIn connected.
        bool fmEnabled = fmSamples is not null && fmAmount != 0f;
        for (int i = from; i < to; i++)
        {
            // Input and output buffers are indexed from 0 at from, so they hold only this window.
            float pitchNote = pitchSamples[i - from];
            if (pitchNote != _cachedPitch)
            {
                _cachedPitch = pitchNote;
                // This is equal temperament with note 69 at 440 Hz. Note 60 gives about 261.63 Hz,
                // which at 48 kHz is an increment of about 0.00545 cycles per sample.
                double hz = 440.0 * Math.Pow(2.0, ((double)pitchNote - 69.0) / 12.0);
                _cachedInc = hz / _sampleRate;
            }
            // The modulator offsets the read position, not the accumulated phase: a full-scale
            // modulator swings the read position by ±fmAmount cycles.
            _phase += _cachedInc;
            // Subtracting the floor rather than 1 keeps the phase in 0..1 even when one increment
            // exceeds a whole cycle. The phase advances before it is read, so the first sample
            // after Reset is taken one increment in, not at 0.
            if (_phase >= 1.0) _phase -= Math.Floor(_phase);

            double readPhase = _phase;
            if (fmEnabled)
            {
                readPhase += fmAmount * fmSamples![i - from];
                // Floor also lifts negative positions: 0.2 with an offset of -0.5 gives -0.3,
                // which becomes 0.7.
                readPhase -= Math.Floor(readPhase);   // keep the read position inside the cycle
            }

            // Saw rises from -1 to 1 across the cycle. Sqr is +1 for the first half and -1 for the
            // second.
            outBuf[i - from] = shape switch
            {
                1 => (float)(2.0 * readPhase - 1.0),                   // Saw
                2 => readPhase < 0.5 ? 1f : -1f,                       // Sqr
                _ => (float)Math.Sin(readPhase * (2.0 * Math.PI)),     // Sin
            };
        }
    }
}

/// <summary>
/// Runtime state for one <c>env.adsr</c> node: idle → (delay) → attack → (hold) → decay → sustain →
/// release → idle. Attack ramps from the current level to 1 over <c>attack</c> seconds, never faster than
/// <see cref="MinAttackSamples"/>, shaped by a gamma of <c>3^-curve</c>; a retrigger mid-release therefore
/// ramps from the current level rather than slamming to full. Decay and release are first-order approaches
/// toward the sustain level and 0, their speed scaled by <c>3^curve</c>.
/// </summary>
internal sealed class AdsrState
{
    /// <summary>
    /// Delay and Hold sit after Release. StageIndex folds them into Attack and Decay, so readers
    /// only ever see indices 0..4.
    /// </summary>
    private enum Stage { Idle, Attack, Decay, Sustain, Release, Delay, Hold }

    /// <summary>The fraction of its travel a first-order decay/release approach covers within its stage
    /// duration; see <see cref="ExpCoef"/> and <see cref="KappaBase"/>.</summary>
    private const double TargetThreshold = 0.999;

    private readonly int _sampleRate;

    private Stage _stage = Stage.Idle;
    private double _level;                  // current level in [0, 1]
    private double _attackFrom;             // `_level` at the attack stage's own entry — see class doc
    private double _delayFrom;              // the level the delay stage fades out from
    private int _stageElapsed;              // samples inside the current stage

    public AdsrState(int sampleRate) => _sampleRate = sampleRate;

    /// <summary>The render position at which a pending attack begins, or <see cref="int.MinValue"/> when none is pending.</summary>
    private int _pendingAttack = int.MinValue;

    /// <summary>The control tick this node last decided an edge for — gate/trigger edges are evaluated once per tick.</summary>
    private int _lastTick = -1;

    /// <summary>True while the envelope is idle.</summary>
    public bool IsQuiet => _stage == Stage.Idle;

    /// <summary>The current stage's index for readers; <see cref="Stage.Delay"/> reports as attack and
    /// <see cref="Stage.Hold"/> as decay.</summary>
    public int StageIndex => _stage switch
    {
        Stage.Delay => (int)Stage.Attack,
        Stage.Hold => (int)Stage.Decay,
        _ => (int)_stage,
    };

    /// <summary>The current stage's elapsed progress, 0 at its entry to 1 at its end (0 when idle, 1 in sustain), updated after each render.</summary>
    public float StageProgress01 { get; private set; }

    public void Reset()
    {
        _stage = Stage.Idle;
        _level = 0d;
        // -1 makes the first Render after Reset evaluate edges for any non-negative tick.
        _lastTick = -1;
        _stageElapsed = 0;
        _pendingAttack = int.MinValue;
        StageProgress01 = 0f;
    }

    /// <summary>Enters a new stage, resetting its own per-stage timer — and, for attack and delay, snapshotting the level it starts from.</summary>
    private void Enter(Stage stage)
    {
        _stage = stage;
        _stageElapsed = 0;
        // This snapshot is what lets a retrigger from sustain or release ramp up from the current
        // level.
        if (stage == Stage.Attack) _attackFrom = _level;
        if (stage == Stage.Delay) _delayFrom = _level;
    }

    /// <summary>The 1ms attack floor as a sample count (at least 1).</summary>
    private static int MinAttackSamples(int sampleRate) => Math.Max(1, sampleRate / 1000);

    /// <summary>The attack ramp's gamma, <c>3^(-curve)</c> with <c>curve</c> clamped to -1..1.</summary>
    private static double AttackGamma(float curve) => Math.Pow(3.0, -Math.Clamp(curve, -1f, 1f));

    /// <summary>
    /// The per-sample coefficient of a first-order approach lasting <paramref name="durationSeconds"/>, scaled by
    /// <see cref="Kappa"/>. A span of one sample or less yields 1 (the target is reached at once).
    /// </summary>
    private static double ExpCoef(float durationSeconds, int sampleRate, float curve)
    {
        // At curve 0, a 0.05 s decay at 48 kHz is 2400 samples, giving a coefficient of about
        // 0.00287. After 2400 samples the remaining travel is e^-6.91, about 0.1%.
        double samples = durationSeconds * sampleRate;
        return samples <= 1.0
            ? 1.0
            : 1.0 - Math.Exp(-Kappa(curve) / samples);
    }

    /// <summary>
    /// Renders one control tick. Reacts to <c>gate</c> (high → (delay) → attack → (hold) → decay to the
    /// sustain level → stay; low → release to idle); a <c>trigger</c> while the gate is high re-arms the attack.
    /// </summary>
    /// <param name="tick">The control tick this block begins at — edges are evaluated once per <c>tick</c>.</param>
    /// <param name="gate">The current <c>gate</c> level (<c>&gt; 0</c> = high).</param>
    /// <param name="trigger">The current <c>trigger</c> level (<c>&gt; 0</c> = fired).</param>
    /// <param name="attack">Attack seconds (<c>≥0</c>, held at the <see cref="MinAttackSamples"/> floor regardless).</param>
    /// <param name="decay">Decay seconds (<c>≥0</c>); its target is the sustain level.</param>
    /// <param name="sustain">Sustain level, <c>0</c>..<c>1</c>, that decay approaches and sustain holds.</param>
    /// <param name="release">Release seconds (<c>≥0</c>).</param>
    /// <param name="curve"><c>-1</c>..<c>1</c>: shapes the attack ramp and scales the decay/release speed.</param>
    /// <param name="from">Start position (inclusive) of the render window.</param>
    /// <param name="to">End position (exclusive) of the render window.</param>
    /// <param name="triggerPhase">Offset within the tick (0..63) at which a pending attack begins; the attack starts at render position <c>tick × 64 + triggerPhase</c>.</param>
    /// <param name="delaySeconds">Held-low warm-up before attack begins; the level fades from where it was to 0 over the span.</param>
    /// <param name="holdSeconds">Held-high plateau at 1 between attack and decay; a gate-off still releases immediately.</param>
    /// <returns>The level after the last rendered position, in <c>[0, 1]</c>.</returns>
    public float Render(
        int tick, float gate, float trigger,
        float attack, float decay, float sustain, float release, float curve,
        int from, int to, float triggerPhase = 0f,
        float delaySeconds = 0f, float holdSeconds = 0f)
    {
        // Edges are decided once per tick, so several Render calls within one tick share the first
        // call's decision and cannot schedule the attack twice.
        if (tick != _lastTick)
        {
            _lastTick = tick;
            bool gateUp = gate > 0f;
            // A trigger restarts the attack from any stage while the gate is high. Without a
            // trigger only an idle envelope starts. A gate held high through release therefore
            // keeps releasing until idle, and the attack begins on a later tick.
            if (gateUp && (trigger > 0f || _stage == Stage.Idle))
            {
                // Tick 3 with triggerPhase 10 schedules the attack at position 202. from and to
                // must therefore count in the same 64-per-tick positions.
                _pendingAttack = tick * 64 + Math.Clamp((int)triggerPhase, 0, 63);
            }
            else if (!gateUp && (_stage is Stage.Attack or Stage.Decay or Stage.Sustain or Stage.Delay or Stage.Hold))
            {
                // A gate-low tick also cancels an attack still scheduled for later.
                Enter(Stage.Release);
                _pendingAttack = int.MinValue;
            }
        }

        // Per-tick coefficients and stage lengths.
        double gamma = AttackGamma(curve);
        double expCoefDecay = ExpCoef(decay, _sampleRate, curve);
        double expCoefRelease = ExpCoef(release, _sampleRate, curve);

        // An attack of 0 still ramps over the 1 ms floor, which is 48 samples at 48 kHz; the cast
        // truncates partial samples.
        int attackRampSamples = Math.Max(MinAttackSamples(_sampleRate), (int)(attack * _sampleRate));
        int decayRampSamples = Math.Max(1, (int)(decay * _sampleRate));
        int releaseRampSamples = Math.Max(1, (int)(release * _sampleRate));
        int delayRampSamples = Math.Max(1, (int)(delaySeconds * _sampleRate));
        int holdRampSamples = Math.Max(1, (int)(holdSeconds * _sampleRate));

        for (int i = from; i < to; i++)
        {
            // A position already passed, such as one scheduled before from, fires on the first
            // sample. A position beyond to stays pending for the next call.
            if (_pendingAttack != int.MinValue && i >= _pendingAttack)
            {
                Enter(delaySeconds > 0f ? Stage.Delay : Stage.Attack);
                _pendingAttack = int.MinValue;
            }

            switch (_stage)
            {
                case Stage.Delay:
                    // Held-low warm-up: the level fades linearly from wherever the delay found it down to 0,
                    // never raising it.
                    _stageElapsed++;
                    // At the end the level is exactly 0, so the attack entered next snapshots 0
                    // and ramps up from silence.
                    _level = _stageElapsed >= delayRampSamples
                        ? 0.0
                        : _delayFrom * (1.0 - (double)_stageElapsed / delayRampSamples);
                    if (_stageElapsed >= delayRampSamples)
                    {
                        Enter(Stage.Attack);
                    }
                    break;
                case Stage.Hold:
                    // Held-high plateau: the value is pinned at 1 between attack's arrival and decay's
                    // taking over.
                    _level = 1.0;
                    if (++_stageElapsed >= holdRampSamples)
                    {
                        Enter(Stage.Decay);
                    }
                    break;
                case Stage.Attack:
                    _stageElapsed++;
                    // Halfway through the ramp, curve 0 covers half the travel. Curve 1 (gamma
                    // 1/3) covers about 79% and curve -1 (gamma 3) covers 12.5%.
                    double attackTarget = Math.Clamp((double)_stageElapsed / attackRampSamples, 0d, 1d);
                    _level = _attackFrom + (1.0 - _attackFrom) * Math.Pow(attackTarget, gamma);
                    if (_stageElapsed >= attackRampSamples)
                    {
                        _level = 1d;
                        // A positive hold interposes its plateau between attack's arrival at 1 and decay.
                        Enter(holdSeconds > 0f ? Stage.Hold : Stage.Decay);
                    }
                    break;
                case Stage.Decay:
                    _level += (sustain - _level) * expCoefDecay;
                    _stageElapsed++;
                    // A zero decay reaches sustain on the first sample. Otherwise the stage ends
                    // at its nominal length whether or not the approach has arrived, and the level
                    // is set to sustain. Release ends the same way at 0.
                    if (decay <= 0f || _stageElapsed >= decayRampSamples)
                    {
                        _level = sustain;
                        Enter(Stage.Sustain);
                    }
                    break;
                case Stage.Sustain:
                    _level = sustain;
                    break;
                case Stage.Release:
                    _level += (0d - _level) * expCoefRelease;
                    _stageElapsed++;
                    if (release <= 0d || _stageElapsed >= releaseRampSamples)
                    {
                        _level = 0d;
                        Enter(Stage.Idle);
                    }
                    break;
            }
        }

        // Idle's 0 is never used as a divisor, because the next switch answers Idle before
        // dividing.
        int stageRampSamples = _stage switch
        {
            Stage.Attack => attackRampSamples,
            Stage.Decay => decayRampSamples,
            Stage.Release => releaseRampSamples,
            Stage.Delay => delayRampSamples,
            Stage.Hold => holdRampSamples,
            Stage.Sustain => 1,
            _ => 0,
        };
        StageProgress01 = _stage switch
        {
            Stage.Idle => 0f,
            Stage.Sustain => 1f,
            _ => Math.Clamp((float)_stageElapsed / stageRampSamples, 0f, 1f),
        };

        return (float)_level;
    }

    /// <summary>
    /// <c>-ln(1 − TargetThreshold)</c>: the number of time constants after which a first-order approach has
    /// covered <see cref="TargetThreshold"/> of its travel.
    /// </summary>
    private static readonly double KappaBase = -Math.Log(1.0 - TargetThreshold);

    /// <summary>
    /// Curve 1 triples kappa and curve -1 divides it by 3. At -1 only about 90% of the travel is
    /// covered within the stage length, and then the level is set straight to the target.
    /// </summary>
    private static double Kappa(float curve) => KappaBase * Math.Pow(3.0, Math.Clamp(curve, -1f, 1f));
}

/// <summary>
/// Runtime state for one <c>util.glide</c> node: a control-rate value eases toward its target, one
/// control tick at a time, with a time constant of a third of <c>time</c> seconds.
/// </summary>
internal sealed class GlideState
{
    /// <summary>The current eased value.</summary>
    private float _current;

    /// <summary>False until the first render takes its target as the starting value.</summary>
    private bool _primed;

    public void Reset()
    {
        _current = 0;
        _primed = false;
    }

    /// <summary>
    /// Primes the glide at <paramref name="pitch"/> so the next render eases from there.
    /// </summary>
    public void StartFrom(float pitch)
    {
        // Setting _primed skips the snap in Render, so the next target is eased toward from this
        // pitch instead of being jumped to.
        _current = pitch;
        _primed = true;
    }

    /// <summary>
    /// One control tick's worth of easing (scalar output). <paramref name="timeSeconds"/> &lt;= 0 passes the
    /// target through instantly.
    /// </summary>
    /// <param name="target">The target value to approach.</param>
    /// <param name="timeSeconds"><c>0..2</c> seconds: <c>0</c> = instant pass-through.</param>
    /// <param name="tickSeconds">One control tick's length in seconds.</param>
    public float Render(float target, float timeSeconds, float tickSeconds)
    {
        if (!_primed || timeSeconds <= 0f)
        {
            _current = target;        // first block primes (no glide from the freshly-reset 0 default); 0s = instant pass-through
            _primed = true;
            return _current;
        }

        // The time constant is a third of `time`.
        float effectiveTime = timeSeconds / 3f;

        // Tick-rate one-pole.
        float r = 1f - MathF.Exp(-tickSeconds / effectiveTime);
        // A 0.1 s time gives a 0.0333 s constant. With a tick of 64 samples at 48 kHz (about 1.33
        // ms), r is about 0.039, and after 0.1 s about 95% of the gap is closed.
        _current += (target - _current) * r;
        // Terminal stop floor.
        if (MathF.Abs(target - _current) < 0.0001f) _current = target;
        return _current;
    }
}
