/*
 * Renders the comb for both sides, keeping separate input and output history lines so the
 * feedforward and feedback taps can both read delayed samples.
 */
using Selbevex.Audio.Dsp;

namespace Selbevex.Audio;

/// <summary>Runtime state of one <c>fx.comb</c>: the input and output history of each side.</summary>
public sealed class CombState
{
    private readonly int _sampleRate;
    private readonly FractionalDelayLine _inL, _inR, _outL, _outR;

    public CombState(int sampleRate)
    {
        _sampleRate = sampleRate;
        // Room for the longest delay plus two frames of margin for interpolation. At 48000 Hz that
        // is 2400 + 2 = 2402.
        var frames = (int)(CombModule.MaxDelayMs / 1000f * sampleRate) + 2;
        _inL = new FractionalDelayLine(frames);
        _inR = new FractionalDelayLine(frames);
        _outL = new FractionalDelayLine(frames);
        _outR = new FractionalDelayLine(frames);
    }

    public void Reset()
    {
        _inL.Clear();
        _inR.Clear();
        _outL.Clear();
        _outR.Clear();
    }

    /// <summary><c>y[n] = x[n] + ff·x[n−D] + fb·y[n−D]</c>, the taps negated with negative polarity.</summary>
    public void Render(float delayMs, float feedback, float feedforward, bool negative, float mix,
        float[] inL, float[] inR, int count, float[] outL, float[] outR)
    {
        // Delay converted to samples: 5 ms at 48000 Hz gives 240.
        var delay = Math.Clamp(delayMs, 0.1f, CombModule.MaxDelayMs) / 1000f * _sampleRate;
        var sign = negative ? -1f : 1f;
        var fb = sign * Math.Clamp(feedback, -0.95f, 0.95f);
        var ff = sign * Math.Clamp(feedforward, -1f, 1f);
        var wet = Math.Clamp(mix, 0f, 1f);
        for (var i = 0; i < count; i++)
        {
            // Both taps are read before this sample is written, so they only see past samples.
            var l = inL[i] + ff * _inL.ReadLinear(delay - 1f) + fb * _outL.ReadLinear(delay - 1f);
            var r = inR[i] + ff * _inR.ReadLinear(delay - 1f) + fb * _outR.ReadLinear(delay - 1f);
            _inL.Write(inL[i]);
            _inR.Write(inR[i]);
            _outL.Write(l);
            _outR.Write(r);
            // Crossfades dry into wet. Mix 0.5 gives the average of the input and the comb output.
            outL[i] = inL[i] + (l - inL[i]) * wet;
            outR[i] = inR[i] + (r - inR[i]) * wet;
        }
    }
}
