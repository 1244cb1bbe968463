/*
 * A stereo feedback delay built on two one-bar ring buffers that share one write position. Each
 * frame reads the sample written a tick-mapped distance back and adds it, scaled by the feedback,
 * to the input. The sum is both the output and the value written to the ring, so echoes
 * recirculate. A countdown is re-armed whenever the output is audible, and IsQuiet reports once it
 * runs out.
 */
namespace Selbevex.Audio;

/// <summary>
/// The legacy echo's audio behaviour: per-channel delay ticks read a full-bar write tape
/// (16 ticks = one bar per side). The tape is always written; the amount sets the feedback.
/// </summary>
internal sealed class EchoEffectState
{
    private readonly float[] _ringL;
    private readonly float[] _ringR;
    private readonly int _barFrames;
    private int _write;
    private int _quietCountdown;

    public EchoEffectState(int barFrames)
    {
        _barFrames = Math.Max(1, barFrames);
        _ringL = new float[_barFrames];
        _ringR = new float[_barFrames];
    }

    public bool IsQuiet => _quietCountdown <= 0;

    public void Reset()
    {
        Array.Clear(_ringL);
        Array.Clear(_ringR);
        _write = 0;
        _quietCountdown = 0;
    }

    public void Render(
        float ticksL, float ticksR, float amount, float[]? amountRamp,
        float[] inL, float[] inR, int from, int to, float[] outL, float[] outR)
    {
        // A tick is 1/16 of the ring: with 32000 frames, 3 ticks reads 6000 frames back. 16 ticks
        // clamps to size - 1. 0 ticks reads the slot about to be overwritten, which holds the
        // value from a full bar ago.
        var readL = Math.Clamp((int)(_barFrames / 16f * Math.Clamp(ticksL, 0f, 16f)), 0, _barFrames - 1);
        var readR = Math.Clamp((int)(_barFrames / 16f * Math.Clamp(ticksR, 0f, 16f)), 0, _barFrames - 1);
        // Feedback is at most 0.8, so each trip round the ring scales an echo by 0.8 or less.
        var feedback = Math.Clamp(amount, 0f, 1f) * 0.8f;
        var size = _ringL.Length;

        for (var frame = from; frame < to; frame++)
        {
            var index = frame - from;
            var pastL = _write - readL;
            // _write - read lies between -(size - 1) and size - 1, so one add after the remainder
            // is enough to wrap a negative value.
            pastL %= size;
            if (pastL < 0)
            {
                pastL += size;
            }
            var pastR = _write - readR;
            pastR %= size;
            if (pastR < 0)
            {
                pastR += size;
            }
            var echoL = _ringL[pastL];
            var echoR = _ringR[pastR];
            if (amountRamp is not null)
            {
                feedback = Math.Clamp(amountRamp[index], 0f, 1f) * 0.8f;
            }
            var writeL = inL[index] + echoL * feedback;
            var writeR = inR[index] + echoR * feedback;
            outL[frame - from] = writeL;
            outR[frame - from] = writeR;
            _ringL[_write] = writeL;
            _ringR[_write] = writeR;
            _write = (_write + 1) % size;
            if (Math.Abs(writeL) > 0.0001f || Math.Abs(writeR) > 0.0001f)
            {
                // The countdown is set to the longer of the two delays plus 64 frames, with 0
                // ticks counted as a full bar. Example: delays of 6000 and 4000 give 6064.
                _quietCountdown = Math.Max(readL == 0 ? size : readL, readR == 0 ? size : readR) + 64;
            }
            else if (_quietCountdown > 0)
            {
                _quietCountdown--;
            }
        }
    }
}
