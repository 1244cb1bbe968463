/*
 * Quantises stereo samples: each is scaled to the ±32767 integer range, truncated to a multiple of
 * a step width derived from the amount, and scaled back. The amount passes through a
 * LegacyControlSlew. With no ramp and a slew that reports itself settled, one width serves the
 * whole span; otherwise each frame takes its width from the value that Step returns. Buffers are
 * indexed relative to from, so element 0 holds frame from.
 */
namespace Selbevex.Audio;

/// <summary>
/// Legacy bit crush: truncates the 16-bit sample to a ramp-mapped step width (at least 128),
/// the legacy integer division and back.
/// </summary>
internal sealed class BitCrushState
{
    private readonly LegacyControlSlew _slew;

    public BitCrushState(int sampleRate = 44100)
    {
        _slew = new LegacyControlSlew(sampleRate);
    }

    public bool IsQuiet => true;

    public void Reset()
    {
        _slew.Reset();
    }

    public void Render(
        float amount, float[]? amountRamp, float[] inL, float[] inR, int from, int to, float[] outL, float[] outR)
    {
        if (from == 0)
        {
            _slew.Reset();
        }
        amount = Math.Clamp(amount, 0f, 1f);

        if (amountRamp is null && _slew.IsSettledAt(amount))
        {
            _slew.Hold(amount);
            var value = (int)(32f * amount);
            if (value == 0)
            {
                value += 1;
            }
            // Width runs from 128 to 4096. When the amount is below 1/32, value is forced to 1,
            // giving 128; amount 1 gives 4096. Example: amount 0.5 gives 16 * 128 = 2048. A sample
            // of 0.1 becomes 3276, then 3276 / 2048 * 2048 = 2048, which leaves as 0.0625. Integer
            // division truncates toward zero, so negative samples also shrink toward zero.
            var width = value * 128;
            for (var frame = from; frame < to; frame++)
            {
                var index = frame - from;
                var left = (int)(inL[index] * 32767f);
                var right = (int)(inR[index] * 32767f);
                left = left / width * width;
                right = right / width * width;
                outL[index] = left / 32767f;
                outR[index] = right / 32767f;
            }
            return;
        }

        for (var frame = from; frame < to; frame++)
        {
            var index = frame - from;
            var rampAmount = amountRamp is null ? amount : Math.Clamp(amountRamp[index], 0f, 1f);
            var slewed = _slew.Step(rampAmount);
            var value = (int)(32f * slewed);
            if (value == 0)
            {
                value += 1;
            }
            var width = value * 128;
            var left = (int)(inL[index] * 32767f);
            var right = (int)(inR[index] * 32767f);
            left = left / width * width;
            right = right / width * width;
            outL[index] = left / 32767f;
            outR[index] = right / 32767f;
        }
    }
}
