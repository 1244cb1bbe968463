/*
 * Holds per-channel DSP state for two stereo effects, a four-stage phaser and a state-variable
 * multimode filter. Each class keeps its filter memory between Render calls, so one instance
 * serves one continuous stream and Reset clears it. Render handles samples from..to and indexes
 * both inputs and outputs at n − from, so every buffer starts at the block's first sample. Control
 * values are clamped once per call and held for the whole block.
 */
namespace Selbevex.Audio;

/// <summary>
/// The LFO phase is shared by both channels, so left and right sweep together; feedback and allpass
/// memories are kept per channel.
/// </summary>
internal sealed class PhaserState
{
    private const int Stages = 4;
    private const float BaseFreq = 300f;
    private readonly int _sampleRate;
    private double _lfoPhase;
    private float _fbL, _fbR;
    /// <summary>
    /// x holds each stage's previous input and y holds its previous output.
    /// </summary>
    private readonly float[] _xL = new float[Stages], _yL = new float[Stages];
    private readonly float[] _xR = new float[Stages], _yR = new float[Stages];

    public PhaserState(int sampleRate) => _sampleRate = sampleRate;

    public bool IsQuiet => true;

    public void Reset()
    {
        _lfoPhase = 0;
        Array.Clear(_xL);
        Array.Clear(_yL);
        Array.Clear(_xR);
        Array.Clear(_yR);
        _fbL = _fbR = 0f;
    }

    public void Render(float rateHz, float depth, float feedback, float[] inL, float[] inR,
        int from, int to, float[] outL, float[] outR)
    {
        depth = Math.Clamp(depth, 0f, 1f);
        feedback = Math.Clamp(feedback, 0f, 0.95f);
        double phaseStep = Math.Clamp(rateHz, 0.001f, 20f) / _sampleRate;
        // Sweep width runs from 0.2 octaves at depth 0 to 3.0 at depth 1. At depth 0.5 it is 1.6,
        // so the cutoff swings from about 300 / 3.03 ≈ 99 Hz to 300 × 3.03 ≈ 909 Hz.
        float depthOctaves = 0.2f + depth * 2.8f;

        for (int n = from; n < to; n++)
        {
            int ln = n - from;

            _lfoPhase += phaseStep;
            // Keeps the phase in [0, 1).
            if (_lfoPhase >= 1d) _lfoPhase -= Math.Floor(_lfoPhase);
            float lfo = (float)Math.Sin(_lfoPhase * 2d * Math.PI);
            float cutoff = BaseFreq * float.Pow(2f, depthOctaves * lfo);
            // Capping the cutoff at 45% of the sample rate keeps wc under about 1.41, so k stays
            // between about −0.17 and 1.
            cutoff = Math.Clamp(cutoff, 20f, _sampleRate * 0.45f);
            float wc = (float)(Math.PI * cutoff / _sampleRate);
            float k = (1f - wc) / (1f + wc);

            float inputL = inL[ln] + feedback * _fbL;
            float processedL = ProcessChain(k, inputL, _xL, _yL);
            _fbL = processedL;
            // Output is the dry signal plus the allpass chain scaled by depth, so depth sets both
            // the sweep width and the wet amount; at depth 0 the output equals the input.
            outL[n - from] = inL[ln] + depth * processedL;

            float inputR = inR[ln] + feedback * _fbR;
            float processedR = ProcessChain(k, inputR, _xR, _yR);
            _fbR = processedR;
            outR[n - from] = inR[ln] + depth * processedR;
        }
    }

    private static float ProcessChain(float k, float input, float[] x, float[] y)
    {
        float current = input;
        for (int i = 0; i < Stages; i++)
        {
            // A first-order allpass stage, y = k·(y₁ + x) − x₁, with both stored values passed
            // through DenormalGuard.Flush.
            float next = DenormalGuard.Flush(k * (y[i] + current) - x[i]);
            x[i] = DenormalGuard.Flush(current);
            y[i] = next;
            current = next;
        }
        return current;
    }
}

/// <summary>
/// Stereo state-variable filter with an optional second stage for a 24 dB/oct slope.
/// Output mode (<c>kind</c>) selects lowpass/highpass/bandpass/notch inline, and an optional
/// tanh drive shapes the input before filtering.
/// </summary>
internal sealed class MultiFilterState
{
    private readonly int _sampleRate;
    private float _lowL, _bandL, _lowR, _bandR;
    /// <summary>
    /// Second-stage states, used only when fourPole is set.
    /// </summary>
    private float _low2L, _band2L, _low2R, _band2R;

    public MultiFilterState(int sampleRate) => _sampleRate = sampleRate;

    public bool IsQuiet => true;

    public void Reset() => _lowL = _bandL = _lowR = _bandR = _low2L = _band2L = _low2R = _band2R = 0f;

    public void Render(int kind, float cutoff, float resonance, float drive,
        float[] inL, float[] inR, int from, int to, float[] outL, float[] outR)
        => Render(kind, cutoff, resonance, drive, false, inL, inR, from, to, outL, outR);

    public void Render(int kind, float cutoff, float resonance, float drive, bool fourPole,
        float[] inL, float[] inR, int from, int to, float[] outL, float[] outR)
    {
        float nyquistMargin = _sampleRate * 0.25f;
        cutoff = Math.Clamp(cutoff, 20f, nyquistMargin);
        // Resonance is the inverse of damping: 0.7 gives damp ≈ 1.43 and 10 gives 0.1.
        resonance = Math.Clamp(resonance, 0.7f, 10f);
        float f = 2f * (float)Math.Sin(Math.PI * cutoff / _sampleRate);
        float damp = 1f / resonance;
        // Caps f by the damping to keep the recursion in a stable range. At resonance 0.7 the cap
        // is 1.85 − 1.43 ≈ 0.42, so a 12 kHz cutoff at 48 kHz (f ≈ 1.41) is pulled down to 0.42;
        // at resonance 10 the cap is 1.75.
        f = Math.Max(0f, Math.Min(f, 1.85f - damp));
        drive = Math.Clamp(drive, 0f, 1f);
        float driveGain = 1f + drive * 7f;
        // Dividing by tanh(driveGain) keeps a ±1 input peaking at ±1 after shaping; at drive 1 the
        // gain is 8, and an input of 0.1 becomes tanh(0.8) ≈ 0.66.
        float driveNorm = drive > 0f ? float.Tanh(driveGain) : 1f;

        for (int n = from; n < to; n++)
        {
            int ln = n - from;
            float xL = inL[ln], xR = inR[ln];
            if (drive > 0f)
            {
                xL = float.Tanh(xL * driveGain) / driveNorm;
                xR = float.Tanh(xR * driveGain) / driveNorm;
            }

            float high;
            float low;
            float o;

            // One state-variable step: high is the input minus low and the damped band, then band
            // and low each integrate by f, and notch is high plus low.
            high = xL - _lowL - damp * _bandL;
            _bandL = DenormalGuard.Flush(_bandL + f * high);
            _lowL = DenormalGuard.Flush(_lowL + f * _bandL);
            float notch = high + _lowL;
            switch (kind)
            {
                case 0: low = _lowL; break;
                case 1: low = high; break;
                case 2: low = _bandL; break;
                default: low = notch; break;
            }
            o = low;
            // The second stage filters the first stage's selected output with the same f and damp
            // and picks the same mode again.
            if (fourPole)
            {
                float high2 = low - _low2L - damp * _band2L;
                _band2L = DenormalGuard.Flush(_band2L + f * high2);
                _low2L = DenormalGuard.Flush(_low2L + f * _band2L);
                switch (kind)
                {
                    case 0: low = _low2L; break;
                    case 1: low = high2; break;
                    case 2: low = _band2L; break;
                    default: low = high2 + _low2L; break;
                }
                o = low;
            }
            outL[n - from] = o;

            high = xR - _lowR - damp * _bandR;
            _bandR = DenormalGuard.Flush(_bandR + f * high);
            _lowR = DenormalGuard.Flush(_lowR + f * _bandR);
            notch = high + _lowR;
            switch (kind)
            {
                case 0: low = _lowR; break;
                case 1: low = high; break;
                case 2: low = _bandR; break;
                default: low = notch; break;
            }
            o = low;
            if (fourPole)
            {
                float high2 = low - _low2R - damp * _band2R;
                _band2R = DenormalGuard.Flush(_band2R + f * high2);
                _low2R = DenormalGuard.Flush(_low2R + f * _band2R);
                switch (kind)
                {
                    case 0: low = _low2R; break;
                    case 1: low = high2; break;
                    case 2: low = _band2R; break;
                    default: low = high2 + _low2R; break;
                }
                o = low;
            }
            outR[n - from] = o;
        }

        // If any state reached NaN or infinity, all state is cleared and this block's output is
        // zeroed over the same 0..to − from range it was written to; otherwise the bad state would
        // carry into every later call.
        if (!float.IsFinite(_lowL) || !float.IsFinite(_bandL) || !float.IsFinite(_lowR) || !float.IsFinite(_bandR)
            || !float.IsFinite(_low2L) || !float.IsFinite(_band2L) || !float.IsFinite(_low2R) || !float.IsFinite(_band2R))
        {
            Reset();
            Array.Clear(outL, 0, to - from);
            Array.Clear(outR, 0, to - from);
        }
    }
}
