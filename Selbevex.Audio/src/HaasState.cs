using System;
using Selbevex.Audio.Dsp;

namespace Selbevex.Audio;

/// <summary>
/// The precedence state: a delay line on each side, each output fading between dry and delayed as the channel
/// switch toggles, so a live move does not click.
/// </summary>
public sealed class HaasState
{
    readonly float _sampleRate;
    readonly FractionalDelayLine _lineL;
    readonly FractionalDelayLine _lineR;
    /// <summary>
    /// Ring length in samples, the longest delay plus eight frames of slack; at 48000 Hz that is
    /// 4800 + 8 = 4808.
    /// </summary>
    readonly int _longest;

    GlidingTap _tapL;   // tap depth on the LEFT line
    GlidingTap _tapR;   // tap depth on the RIGHT line
    OnePoleSmoother _lateL;   // 0..1: how much of the delayed signal reaches the left output
    OnePoleSmoother _lateR;

    bool _primed;
    // Reset to the ring length whenever either input sample is nonzero and counted down by one per
    // silent sample; until it reaches zero the rings may still hold audio.
    int _quietCountdown;

    /// <summary>
    /// The tap never reads closer than two frames behind the write head, so a zero or tiny delay
    /// still has valid samples to interpolate between.
    /// </summary>
    const float ShortestDistance = 2f;

    public HaasState(int sampleRate)
    {
        _sampleRate = sampleRate;
        // Ceiling keeps the maximum delay inside the ring even when MaxDelay times the rate is not
        // a whole number of samples.
        _longest = (int)Math.Ceiling(HaasModule.MaxDelay * sampleRate) + 8;
        _lineL = new FractionalDelayLine(_longest);
        _lineR = new FractionalDelayLine(_longest);
        _tapL = new GlidingTap(sampleRate);
        _tapR = new GlidingTap(sampleRate);
        _lateL = new OnePoleSmoother(4f, sampleRate, 0f);
        _lateR = new OnePoleSmoother(4f, sampleRate, 0f);
    }

    public bool IsQuiet => _quietCountdown <= 0;

    public void Reset()
    {
        _lineL.Clear();
        _lineR.Clear();
        _primed = false;
        _quietCountdown = 0;
    }

    /// <summary>channel &lt; 0.5 delays the left; otherwise the right.</summary>
    public void Render(float delay, float channel, float[] inL, float[] inR, int count, float[] outL, float[] outR)
    {
        // A NaN or infinite delay falls back to the default instead of poisoning the taps; finite
        // values are clamped to 0..MaxDelay.
        delay = float.IsFinite(delay) ? Math.Clamp(delay, 0f, HaasModule.MaxDelay) : HaasModule.DefaultDelay;
        bool delayRight = channel >= 0.5f;
        // Only the chosen side gets a delayed target, and only when the delay is above zero; at
        // zero both sides pass dry.
        float gateL = delayRight ? 0f : (delay > 0f ? 1f : 0f);
        float gateR = delayRight ? (delay > 0f ? 1f : 0f) : 0f;

        // Both taps follow the same depth, so the idle side is already at the right depth when the
        // switch fades it in.
        double frames = Math.Max(ShortestDistance, (double)delay * _sampleRate);
        // The first block after construction or Reset jumps straight to the targets so playback
        // does not start with a glide from zero.
        if (!_primed)
        {
            _primed = true;
            _tapL.Snap(frames);
            _tapR.Snap(frames);
            _lateL.Snap(gateL);
            _lateR.Snap(gateR);
        }
        else
        {
            _tapL.SetTarget(frames);
            _tapR.SetTarget(frames);
            _lateL.SetTarget(gateL);
            _lateR.SetTarget(gateR);
        }

        for (int n = 0; n < count; n++)
        {
            float l = inL[n];
            float r = inR[n];

            // Reading before writing keeps the current input sample out of this frame's delayed
            // output.
            float delayedL = _tapL.Read(_lineL);
            float delayedR = _tapR.Read(_lineR);
            _lineL.Write(l);
            _lineR.Write(r);

            float lateL = _lateL.Next();
            float lateR = _lateR.Next();
            // The exact 0 and 1 cases skip the blend so a settled fade returns the dry or delayed
            // sample bit for bit.
            outL[n] = lateL == 0f ? l : lateL == 1f ? delayedL : l + (delayedL - l) * lateL;
            outR[n] = lateR == 0f ? r : lateR == 1f ? delayedR : r + (delayedR - r) * lateR;

            // Any nonzero input restarts the countdown at the ring length, so IsQuiet turns true
            // only after a full ring of silence has flushed the lines.
            if (l != 0f || r != 0f)
                _quietCountdown = _longest;
            else if (_quietCountdown > 0)
                _quietCountdown--;
        }
    }
}
