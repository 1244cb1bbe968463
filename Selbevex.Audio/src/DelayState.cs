using Selbevex.Audio.Dsp;

namespace Selbevex.Audio;

/// <summary>
/// Runtime state of one <c>fx.delay</c>: a line per side, a one-pole in each feedback path and a
/// smoothed delay time, so moving the time glides the repeats instead of clicking.
/// </summary>
public sealed class DelayState
{
    private readonly int _sampleRate;
    private readonly FractionalDelayLine _left, _right;
    private OnePoleSmoother _time;
    private float _dampL, _dampR;
    private bool _primed;

    public DelayState(int sampleRate)
    {
        _sampleRate = sampleRate;
        _left = new FractionalDelayLine((int)(DelayModule.MaxSeconds * sampleRate) + 1);
        _right = new FractionalDelayLine((int)(DelayModule.MaxSeconds * sampleRate) + 1);
        _time = new OnePoleSmoother(50f, sampleRate);
    }

    public void Reset()
    {
        _left.Clear();
        _right.Clear();
        _dampL = _dampR = 0f;
        _primed = false;
    }

    /// <summary>
    /// The repeat read <c>time</c> behind is low-passed (damping 0 leaves it bright, 1 at about
    /// 1.6 kHz at 48 kHz), scaled by feedback and written back with the input; with ping-pong the
    /// input (mono) enters the left line and each side feeds the other. Out is dry blended with
    /// the repeats by <c>mix</c>.
    /// </summary>
    public void Render(float time, float feedback, bool pingPong, float damping, float mix,
        float[] inL, float[] inR, int count, float[] outL, float[] outR)
    {
        var frames = Math.Clamp(time, 0.001f, DelayModule.MaxSeconds) * _sampleRate;
        if (!_primed)
        {
            _time.Snap(frames);
            _primed = true;
        }
        _time.SetTarget(frames);
        var fb = Math.Clamp(feedback, 0f, 0.95f);
        var keep = Math.Clamp(damping, 0f, 1f) * 0.8f;
        var wet = Math.Clamp(mix, 0f, 1f);
        for (var i = 0; i < count; i++)
        {
            var delay = Math.Max(1f, _time.Next());
            _dampL = DenormalGuard.Flush(_left.ReadLinear(delay - 1f) * (1f - keep) + _dampL * keep);
            _dampR = DenormalGuard.Flush(_right.ReadLinear(delay - 1f) * (1f - keep) + _dampR * keep);
            if (pingPong)
            {
                _left.Write((inL[i] + inR[i]) * 0.5f + _dampR * fb);
                _right.Write(_dampL * fb);
            }
            else
            {
                _left.Write(inL[i] + _dampL * fb);
                _right.Write(inR[i] + _dampR * fb);
            }
            outL[i] = inL[i] + (_dampL - inL[i]) * wet;
            outR[i] = inR[i] + (_dampR - inR[i]) * wet;
        }
    }
}
