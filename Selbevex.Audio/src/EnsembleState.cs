/*
 * Runs the chorus per sample: each input is written into its side's delay line, then three taps
 * per side are read at 0, 1/3 and 2/3 of the sweep cycle, averaged, and crossfaded with the dry
 * signal. The sweep phase is the only state carried between blocks besides the lines.
 */
using Selbevex.Audio.Dsp;

namespace Selbevex.Audio;

/// <summary>Runtime state of one <c>fx.ensemble</c>: a delay line per side and the sweep's phase.</summary>
public sealed class EnsembleState
{
    private readonly int _sampleRate;
    private readonly FractionalDelayLine _left, _right;
    private double _phase;

    public EnsembleState(int sampleRate)
    {
        _sampleRate = sampleRate;
        // Centre plus sweep, plus four frames of headroom; at 48 kHz that is 13 ms × 48 = 624 + 4
        // = 628 frames.
        var frames = (int)((EnsembleModule.CentreMs + EnsembleModule.SweepMs) / 1000f * sampleRate) + 4;
        _left = new FractionalDelayLine(frames);
        _right = new FractionalDelayLine(frames);
    }

    public void Reset()
    {
        _left.Clear();
        _right.Clear();
        _phase = 0;
    }

    public void Render(float rate, float depth, float width, float mix, float[] inL, float[] inR, int count, float[] outL, float[] outR)
    {
        // Phase step in turns per sample; 0.6 Hz at 48 kHz gives 1.25e-5.
        var step = Math.Clamp(rate, 0.01f, 20f) / _sampleRate;
        var centre = EnsembleModule.CentreMs / 1000f * _sampleRate;
        var sweep = Math.Clamp(depth, 0f, 2f) * EnsembleModule.SweepMs / 1000f * _sampleRate;
        // Up to a quarter cycle of extra phase for the right taps.
        var turn = Math.Clamp(width, 0f, 1f) * 0.25;
        var wet = Math.Clamp(mix, 0f, 1f);
        for (var i = 0; i < count; i++)
        {
            _left.Write(inL[i]);
            _right.Write(inR[i]);
            float l = 0f, r = 0f;
            for (var tap = 0; tap < 3; tap++)
            {
                var at = _phase + tap / 3.0;
                l += _left.ReadLinear(centre + sweep * (float)Math.Sin(2 * Math.PI * at));
                r += _right.ReadLinear(centre + sweep * (float)Math.Sin(2 * Math.PI * (at + turn)));
            }
            _phase += step;
            // The step is far below one turn, so a single subtraction keeps the phase in 0..1.
            if (_phase >= 1) _phase -= 1;
            outL[i] = inL[i] + (l / 3f - inL[i]) * wet;
            outR[i] = inR[i] + (r / 3f - inR[i]) * wet;
        }
    }
}
