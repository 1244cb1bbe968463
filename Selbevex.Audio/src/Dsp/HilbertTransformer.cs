/*
 * Feeds one signal through two chains of four second-order allpass sections and returns the chain
 * outputs as re and im, with the first chain delayed one more sample; Rotate weights them by a
 * cosine and sine. Each section keeps its own past inputs and outputs, so one instance follows one
 * stream.
 */
using System.Runtime.CompilerServices;

namespace Selbevex.Audio.Dsp;

public struct HilbertTransformer
{
    private const float A0 = 0.47940093398094177f;
    private const float A1 = 0.8762184977531433f;
    private const float A2 = 0.9765975475311279f;
    private const float A3 = 0.9974991679191589f;
    private const float B0 = 0.16175846755504608f;
    private const float B1 = 0.7330288887023926f;
    private const float B2 = 0.9453496336936951f;
    private const float B3 = 0.9905991554260254f;

    private Section _a0, _a1, _a2, _a3;
    private Section _b0, _b1, _b2, _b3;
    private float _delayedA;

    /// <summary>
    /// Assigning default zeroes every section and the stored sample at once.
    /// </summary>
    public void Reset() => this = default;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Process(float x, out float re, out float im)
    {
        float a = _a3.Process(_a2.Process(_a1.Process(_a0.Process(x, A0), A1), A2), A3);
        float b = _b3.Process(_b2.Process(_b1.Process(_b0.Process(x, B0), B1), B2), B3);
        re = _delayedA;
        _delayedA = a;
        im = b;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Rotate(float re, float im, float cos, float sin) => (re * cos) + (im * sin);

    private struct Section
    {
        private float _x1, _x2, _y1, _y2;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float Process(float x, float c)
        {
            // Allpass in z^-2: y = c·(x + y[n-2]) - x[n-2].
            float y = (c * (x + _y2)) - _x2;
            _x2 = _x1;
            _x1 = x;
            _y2 = _y1;
            _y1 = DenormalGuard.Flush(y);
            return y;
        }
    }
}
