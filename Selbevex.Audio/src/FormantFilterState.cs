using Selbevex.Audio.Dsp;

namespace Selbevex.Audio;

/// <summary>
/// The formant filter's voicing: the formant table its vowel control sweeps and the weight of each
/// of the three parallel band passes. <see cref="FormantResponse"/> reads the same tables, so the
/// chart draws what the filter plays. An instance runs the filter of one <c>fx.formant</c>.
/// </summary>
public sealed class FormantFilterState
{
    /// <summary>
    /// F1, F2 and F3 in Hz of the vowels A, E, I, O and U, in the order of the vowel control's
    /// choices (a male voice).
    /// </summary>
    public static readonly float[][] Vowels =
    [
        [600f, 1040f, 2250f],
        [400f, 1620f, 2400f],
        [250f, 1750f, 2600f],
        [400f, 750f, 2400f],
        [350f, 600f, 2400f],
    ];

    /// <summary>Weight of each formant's band pass: each sits 6 dB under the one below it, the tilt of a voice's spectrum.</summary>
    public static readonly float[] FormantGain = [1f, 0.5f, 0.25f];

    public static float Lerp(float a, float b, float t) => a + (b - a) * t;

    private readonly int _sampleRate;
    // Per side: the three formants' band passes, then the low and the high pass.
    private readonly TptSvf[] _filters = new TptSvf[10];

    public FormantFilterState(int sampleRate)
    {
        _sampleRate = sampleRate;
        for (var i = 0; i < _filters.Length; i++) _filters[i] = TptSvf.Create(sampleRate);
    }

    public void Reset()
    {
        for (var i = 0; i < _filters.Length; i++) _filters[i].Reset();
    }

    /// <summary>The wet path <see cref="FormantResponse.WetDb"/> models: the weighted band passes with their makeup, plus the passes.</summary>
    public void Render(float vowel, float resonance, float shift, float lows, float highs,
        float[] inL, float[] inR, int n, float[] outL, float[] outR)
    {
        var (f1, f2, f3) = FormantResponse.Formants(vowel, shift, _sampleRate);
        var (low, high) = FormantResponse.PassCorners(vowel, shift, _sampleRate);
        var q = 3f + Math.Clamp(resonance, 0f, 1f) * 21f;
        for (var side = 0; side < 2; side++)
        {
            var f = _filters.AsSpan(side * 5, 5);
            f[0].Set(SvfMode.BandPass, f1, q, 0f, _sampleRate);
            f[1].Set(SvfMode.BandPass, f2, q, 0f, _sampleRate);
            f[2].Set(SvfMode.BandPass, f3, q, 0f, _sampleRate);
            f[3].Set(SvfMode.LowPass, low, 1f / MathF.Sqrt(2f), 0f, _sampleRate);
            f[4].Set(SvfMode.HighPass, high, 1f / MathF.Sqrt(2f), 0f, _sampleRate);
            float[] input = side == 0 ? inL : inR, output = side == 0 ? outL : outR;
            for (var i = 0; i < n; i++)
            {
                var x = input[i];
                var formants = f[0].Process(x) * FormantGain[0] + f[1].Process(x) * FormantGain[1] + f[2].Process(x) * FormantGain[2];
                // The engine's makeup gain.
                output[i] = formants * 1.8f + lows * f[3].Process(x) + highs * f[4].Process(x);
            }
        }
    }
}
