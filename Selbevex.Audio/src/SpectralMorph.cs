/*
 * Reshapes one wavetable frame in the frequency domain. HarmonicLimit turns a pitch into the
 * harmonic count below half the sample rate. Apply transforms the frame, splits bins into
 * magnitude and phase, rewrites them per morph, then rebuilds a mirrored spectrum up to the limit
 * and inverts it; DC and bins past the limit are dropped.
 */
namespace Selbevex.Audio;

/// <summary>
/// The wavetable oscillator's spectral morphs (<see cref="SpectralMorphType"/>): a frame is taken
/// to its harmonics, reshaped by the morph at its amount, cut to the harmonics the played pitch
/// can carry, and made a frame again.
/// </summary>
public static class SpectralMorph
{
    /// <summary>Harmonics of a tone at <paramref name="pitch"/> (MIDI) that stay under Nyquist.</summary>
    public static int HarmonicLimit(float pitch, int sampleRate)
    {
        // Pitch 69 gives 440 Hz; at 48000 Hz that is 24000 / 440 = 54.5, so 54 harmonics.
        var hz = 440.0 * Math.Pow(2.0, (pitch - 69.0) / 12.0);
        return (int)Math.Clamp(sampleRate * 0.5 / Math.Max(hz, 1.0), 1.0, WavetableGenerator.FrameSize / 2 - 1);
    }

    /// <summary>A new frame: <paramref name="frame"/> under the morph, holding no harmonic past <paramref name="limit"/>.</summary>
    public static float[] Apply(float[] frame, SpectralMorphType type, float amount, int limit)
    {
        var size = frame.Length;
        var half = size / 2;
        // The transform works in place, so the frame is cloned and the input is left unchanged.
        var re = (float[])frame.Clone();
        var im = new float[size];
        SpectrumMath.Fft(re, im);
        var mag = new float[half];
        var phase = new float[half];
        for (var h = 1; h < half; h++)
        {
            mag[h] = MathF.Sqrt(re[h] * re[h] + im[h] * im[h]);
            phase[h] = MathF.Atan2(im[h], re[h]);
        }
        amount = Math.Clamp(amount, 0f, 1f);
        var outMag = new float[half];
        // Morphs that only set magnitudes keep the input's phases.
        var outPhase = (float[])phase.Clone();
        for (var h = 1; h < half; h++)
        {
            switch (type)
            {
                case SpectralMorphType.LowPass:
                {
                    // Amount 0 puts the corner at half, amount 1 at harmonic 1.
                    var corner = 1f + (half - 1) * (1f - amount) * (1f - amount);
                    outMag[h] = mag[h] / (1f + MathF.Pow(h / corner, 4f));
                    break;
                }
                case SpectralMorphType.HighPass:
                {
                    var r = MathF.Pow(h / (1f + amount * 32f), 4f);
                    outMag[h] = mag[h] * r / (1f + r);
                    break;
                }
                case SpectralMorphType.HarmonicStretch:
                case SpectralMorphType.InharmonicStretch:
                {
                    // Moved harmonics add where several land and vanish past half; for example at
                    // amount 1 harmonic 2 goes to round(2^1.5) = 3 and, inharmonically, harmonic 4
                    // goes to round(4.6) = 5.
                    var to = type == SpectralMorphType.HarmonicStretch
                        ? (int)MathF.Round(MathF.Pow(h, 1f + amount * 0.5f))
                        : (int)MathF.Round(h + amount * h * (h - 1) * 0.05f);
                    if (to < half) { outMag[to] += mag[h]; outPhase[to] = phase[h]; }
                    break;
                }
                case SpectralMorphType.FormantShift:
                {
                    // At amount 1 harmonic 8 takes harmonic 2's magnitude; sources that round
                    // below 1 give silence.
                    var from = (int)MathF.Round(h * MathF.Pow(2f, -2f * amount));
                    outMag[h] = from >= 1 ? mag[from] : 0f;
                    break;
                }
                case SpectralMorphType.Smear:
                {
                    var width = (int)(amount * 8f);
                    float sum = 0f;
                    var count = 0;
                    // The window is clipped to bins 1..half-1 and always holds h, so count is at
                    // least 1.
                    for (var k = Math.Max(1, h - width); k <= Math.Min(half - 1, h + width); k++, count++) sum += mag[k];
                    outMag[h] = sum / count;
                    break;
                }
                case SpectralMorphType.RandomAmp:
                {
                    // The cut depends only on h, so the same frame and amount always give the same
                    // result.
                    var r = (uint)h * 2654435761u;
                    r ^= r >> 15;
                    outMag[h] = mag[h] * (1f - amount * (r % 1000u) / 1000f);
                    break;
                }
                case SpectralMorphType.PhaseDisperse:
                    outMag[h] = mag[h];
                    outPhase[h] = phase[h] + amount * MathF.PI * 0.02f * h * h;
                    break;
                case SpectralMorphType.Shepard:
                {
                    // Each harmonic weighed by its place within the octave, the window moving with the amount.
                    var octave = MathF.Log2(h) - amount;
                    // Place runs from -0.5 to 0.5, so the weight is 1 mid-octave and e^-2 at the
                    // octave's edges.
                    var place = octave - MathF.Floor(octave) - 0.5f;
                    outMag[h] = mag[h] * MathF.Exp(-place * place * 8f);
                    break;
                }
                default:
                    outMag[h] = mag[h];
                    break;
            }
        }
        Array.Clear(re);
        Array.Clear(im);
        // Mirroring with negated imaginary parts makes the inverse real; capping at half-1 leaves
        // the Nyquist bin at 0.
        for (var h = 1; h <= Math.Min(limit, half - 1); h++)
        {
            re[h] = outMag[h] * MathF.Cos(outPhase[h]);
            im[h] = outMag[h] * MathF.Sin(outPhase[h]);
            re[size - h] = re[h];
            im[size - h] = -im[h];
        }
        return WavetableMips.Inverse(re, im);
    }
}
