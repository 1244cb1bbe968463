/*
 * A resonant lowpass or highpass with one biquad per side, whose cutoff is derived from a 0–1
 * amount. Samples are scaled to ±32767, passed through the chosen pair with a fade gain applied
 * before and after, and then scaled back. Configure turns an amount into a cutoff and a fade gain,
 * and retunes both channels. Render calls it once for a settled, unramped amount, or again
 * whenever the slewed per-frame value changes. An amount of 0 skips the biquads and passes the
 * input through.
 */
namespace Selbevex.Audio;

/// <summary>
/// Render-thread state for the legacy doctored filter: a resonant (Q 2.0) biquad whose ramp maps
/// the amount nonlinearly — the legacy amount^5 mapping and its near-flat top 2.5% fade — with
/// the coefficient refresh gated at 5 Hz of movement.
/// </summary>
internal sealed class FilterEffectState
{
    private readonly int _sampleRate;
    private readonly LegacyBiQuad _lpL;
    private readonly LegacyBiQuad _lpR;
    private readonly LegacyBiQuad _hpL;
    private readonly LegacyBiQuad _hpR;
    private readonly LegacyControlSlew _slew;

    public FilterEffectState(int sampleRate)
    {
        _sampleRate = sampleRate;
        // The lowpass pair starts at a quarter of the sample rate and the highpass pair at half of
        // it; Reset passes the same values back.
        _lpL = new LegacyBiQuad(LegacyBiQuad.Kind.Lowpass, sampleRate, sampleRate * 0.25);
        _lpR = new LegacyBiQuad(LegacyBiQuad.Kind.Lowpass, sampleRate, sampleRate * 0.25);
        _hpL = new LegacyBiQuad(LegacyBiQuad.Kind.Highpass, sampleRate, sampleRate * 0.5);
        _hpR = new LegacyBiQuad(LegacyBiQuad.Kind.Highpass, sampleRate, sampleRate * 0.5);
        _slew = new LegacyControlSlew(sampleRate);
    }

    // The resonant filter's state decays over normal signals, so — like the other stateful
    // legacy effects — it stays in the path rather than folding to identity when quiet.
    public bool IsQuiet => false;

    /// <summary>
    /// Exposes the slew's current value to other code in the assembly.
    /// </summary>
    internal float SlewedAmount => _slew.Value;

    public void Reset()
    {
        _lpL.Reset(_sampleRate * 0.25);
        _lpR.Reset(_sampleRate * 0.25);
        _hpL.Reset(_sampleRate * 0.5);
        _hpR.Reset(_sampleRate * 0.5);
        _slew.Reset();
    }

    /// <summary>
    /// Returns the fade gain and retunes the chosen pair. The right channel always receives the
    /// left's frequency and Q, and the 5 Hz test reads only the left. An amount of 0 or less
    /// returns 1 and leaves both pairs untouched.
    /// </summary>
    private float Configure(bool highPass, float amount)
    {
        float gainFromEndOfFilter = 1f;
        if (amount <= 0f)
        {
            return gainFromEndOfFilter;
        }

        if (!highPass)
        {
            var amount5 = amount * amount * amount * amount * amount;
            // Example at 44100 Hz: amount 0.5 gives 1 - 0.03125 = 0.96875 and a cutoff near 10681
            // Hz; amount 0.9 gives 0.40951 and a cutoff near 4515 Hz. Because of the fifth power,
            // most of the sweep sits near the top of the amount range.
            double effective = 1f - amount5;
            if (effective < 0.025f)
            {
                // Near-flat top 2.5% fade, into the next stage's full gain.
                gainFromEndOfFilter = (float)(effective * 40.0);
            }
            // The clamp comes after the fade gain is set. At amount 1 the gain is therefore 0,
            // while the cutoff is held at 0.001 of a quarter of the sample rate, about 11 Hz at
            // 44100 Hz.
            if (effective < 0.001f)
            {
                effective = 0.001f;
            }
            if (effective > 0.99f)
            {
                effective = 0.99f;
            }
            var frequency = _sampleRate * 0.25 * effective;
            // Moves of 5 Hz or less are ignored, so a small change in amount can leave the old
            // cutoff in place.
            if (Math.Abs(_lpL.Frequency - frequency) > 5.0)
            {
                if (_lpL.Q != 2.0)
                {
                    _lpL.Q = 2.0;
                    _lpR.Q = 2.0;
                }
                _lpL.Frequency = frequency;
                _lpR.Frequency = frequency;
            }
        }
        else
        {
            // The highpass uses a cube. Its fade begins once amount^3 exceeds 0.975, which is near
            // amount 0.9916; the cutoff is driven by the clamped cube.
            var amount3 = amount * amount * amount;
            var effective = 1f - amount3;
            if (effective < 0.025f)
            {
                gainFromEndOfFilter = effective * 40f;
            }
            if (amount3 < 0.001f)
            {
                amount3 = 0.001f;
            }
            if (amount3 > 0.99f)
            {
                amount3 = 0.99f;
            }
            // Example at 44100 Hz: amount 0.5 gives 0.75 + 22050 * 0.125 / 4, about 690 Hz; the
            // 0.99 clamp caps the cutoff near 5458 Hz.
            var frequency = 0.75 + (float)(_sampleRate * 0.5) * amount3 / 4.0;
            if (Math.Abs(_hpL.Frequency - frequency) > 5.0)
            {
                if (_hpL.Q != 2.0)
                {
                    _hpL.Q = 2.0;
                    _hpR.Q = 2.0;
                }
                _hpL.Frequency = frequency;
                _hpR.Frequency = frequency;
            }
        }

        return gainFromEndOfFilter;
    }

    public void Render(
        bool highPass,
        float amount,
        float[]? amountRamp,
        float[] inL,
        float[] inR,
        int from,
        int to,
        float[] outL,
        float[] outR)
    {
        if (from == 0)
        {
            _slew.Reset();
        }
        amount = Math.Clamp(amount, 0f, 1f);

        if (amountRamp is null && _slew.IsSettledAt(amount))
        {
            _slew.Hold(amount);
            // The fade gain is applied both before and after the biquad, so a gain of 0.5 scales
            // the signal by 0.25 on top of the filter's own response.
            var endGain = Configure(highPass, amount);
            for (var frame = from; frame < to; frame++)
            {
                var index = frame - from;
                var left = inL[index] * 32767f;
                var right = inR[index] * 32767f;
                if (amount > 0f)
                {
                    if (!highPass)
                    {
                        left = _lpL.Process(left * endGain) * endGain;
                        right = _lpR.Process(right * endGain) * endGain;
                    }
                    else
                    {
                        left = _hpL.Process(left * endGain) * endGain;
                        right = _hpR.Process(right * endGain) * endGain;
                    }
                }
                outL[index] = left / 32767f;
                outR[index] = right / 32767f;
            }
            return;
        }

        // NaN is unequal to every value, so the first frame always runs Configure.
        var lastAmount = float.NaN;
        var endFilterGain = 1f;
        for (var frame = from; frame < to; frame++)
        {
            var index = frame - from;
            var rampAmount = amountRamp is null ? amount : Math.Clamp(amountRamp[index], 0f, 1f);
            var slewed = _slew.Step(rampAmount);
            if (slewed != lastAmount)
            {
                endFilterGain = Configure(highPass, slewed);
                lastAmount = slewed;
            }

            var left = inL[index] * 32767f;
            var right = inR[index] * 32767f;
            if (slewed > 0f)
            {
                if (!highPass)
                {
                    left = _lpL.Process(left * endFilterGain) * endFilterGain;
                    right = _lpR.Process(right * endFilterGain) * endFilterGain;
                }
                else
                {
                    left = _hpL.Process(left * endFilterGain) * endFilterGain;
                    right = _hpR.Process(right * endFilterGain) * endFilterGain;
                }
            }
            outL[index] = left / 32767f;
            outR[index] = right / 32767f;
        }
    }
}
