/*
 * Decimates stereo audio by repeating the sample at the start of each run of frames, where the run
 * length is 32 × amount rounded down. Runs are counted from element 0 of each call's buffers, so
 * they restart with every span. The amount passes through a LegacyControlSlew. A settled, unramped
 * amount uses one run length throughout; otherwise the length is recomputed each frame from the
 * stepped value.
 */
namespace Selbevex.Audio;

/// <summary>
/// Legacy rate crush: holds each source frame for a ramp-mapped run length (up to 32 frames).
/// </summary>
internal sealed class RateCrushState
{
    private readonly LegacyControlSlew _slew;

    public RateCrushState(int sampleRate = 44100)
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
        var length = to - from;

        if (amountRamp is null && _slew.IsSettledAt(amount))
        {
            _slew.Hold(amount);
            // Example: amount 0.25 gives 8, so elements 0–7 repeat element 0 and elements 8–15
            // repeat element 8. Below 1/32 the length is 0 and the input passes through unchanged,
            // which is also the result for a length of 1.
            var frames = (int)(32f * amount);
            for (var index = 0; index < length; index++)
            {
                var source = index;
                if (frames > 0)
                {
                    source = index / frames * frames;
                    if (source >= length)
                    {
                        source = length - 1;
                    }
                }
                outL[index] = inL[source];
                outR[index] = inR[source];
            }
            return;
        }

        for (var index = 0; index < length; index++)
        {
            var rampAmount = amountRamp is null ? amount : Math.Clamp(amountRamp[index], 0f, 1f);
            var frames = (int)(32f * _slew.Step(rampAmount));
            var source = index;
            if (frames > 0)
            {
                source = index / frames * frames;
                if (source >= length)
                {
                    source = length - 1;
                }
            }
            outL[index] = inL[source];
            outR[index] = inR[source];
        }
    }
}
