/*
 * Hard-clips each stereo sample to ±(1 - amount) and then multiplies by 1 / (1 - amount), which
 * puts the rail back at full scale. The amount passes through a LegacyControlSlew. With no ramp
 * and a settled slew, one rail serves the whole span; otherwise the rail is recomputed each frame
 * from the stepped value.
 */
namespace Selbevex.Audio;

/// <summary>
/// Legacy clipper: the legacy <c>amount</c> is an attenuation 0–0.99 — the rail sits at
/// 1 - amount and the clipped signal makes back the lost gain.
/// </summary>
internal sealed class ClipperState
{
    private readonly LegacyControlSlew _slew;

    public ClipperState(int sampleRate = 44100)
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
        amount = Math.Clamp(amount, 0f, 0.99f);

        if (amountRamp is null && _slew.IsSettledAt(amount))
        {
            _slew.Hold(amount);
            var range = 1f - amount;
            // Example: amount 0.5 gives a rail of 0.5 and a gain of 2, so 0.8 clips to 0.5 and
            // leaves as 1.0, while 0.2 leaves as 0.4. The 0.99 clamp keeps the rail at 0.01 or
            // more, so the gain is at most 100.
            var gainGain = range > 0f ? 1f / range : 1f;
            for (var frame = from; frame < to; frame++)
            {
                var index = frame - from;
                outL[index] = Math.Clamp(inL[index], -range, range) * gainGain;
                outR[index] = Math.Clamp(inR[index], -range, range) * gainGain;
            }
            return;
        }

        for (var frame = from; frame < to; frame++)
        {
            var index = frame - from;
            var rampAmount = amountRamp is null ? amount : Math.Clamp(amountRamp[index], 0f, 0.99f);
            var slewed = _slew.Step(rampAmount);
            var range = 1f - slewed;
            var gainGain = range > 0f ? 1f / range : 1f;
            outL[index] = Math.Clamp(inL[index], -range, range) * gainGain;
            outR[index] = Math.Clamp(inR[index], -range, range) * gainGain;
        }
    }
}
