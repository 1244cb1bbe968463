/*
 * Quadruples or quarters the sample rate with two cascaded halfband stages, Primary at the 2x rate
 * and Secondary at 4x. Both directions work in chunks of at most MaxBlock input-rate samples,
 * because the shared _mid scratch holds only 2×MaxBlock values at the 2x rate.
 */
namespace Selbevex.Audio.Dsp;

public sealed class Oversampler4x
{
    public const int Factor = 4;

    private readonly HalfbandStage _first = new(HalfbandFilter.Primary);
    private readonly HalfbandStage _second = new(HalfbandFilter.Secondary);
    private readonly float[] _mid;
    private float _pad;

    /// <summary>
    /// maxBlock below 1 is raised to 1.
    /// </summary>
    public Oversampler4x(int maxBlock = 1024) => _mid = new float[2 * Math.Max(1, maxBlock)];

    /// <summary>
    /// With the shared filters this is 35 + 6 = 41.
    /// </summary>
    public static int LatencySamples => 2 * HalfbandFilter.Primary.K + 1 + HalfbandFilter.Secondary.K + 1;
    public int MaxBlock => _mid.Length / 2;

    public void Reset()
    {
        _first.Reset();
        _second.Reset();
        _pad = 0f;
    }

    public void Upsample(ReadOnlySpan<float> input, Span<float> output)
    {
        for (int start = 0; start < input.Length; start += MaxBlock)
        {
            int block = Math.Min(MaxBlock, input.Length - start);
            for (int n = 0; n < block; n++)
            {
                _first.Up(input[start + n], out float y0, out float y1);
                _mid[2 * n] = y0;
                _mid[2 * n + 1] = y1;
            }
            // Each input-rate sample maps to four output slots.
            int base4 = 4 * start;
            for (int n = 0; n < 2 * block; n++)
            {
                _second.Up(_mid[n], out float y0, out float y1);
                output[base4 + 2 * n] = y0;
                output[base4 + 2 * n + 1] = y1;
            }
        }
    }

    public void Downsample(ReadOnlySpan<float> input, Span<float> output)
    {
        for (int start = 0; start < output.Length; start += MaxBlock)
        {
            int block = Math.Min(MaxBlock, output.Length - start);
            int base4 = 4 * start;
            for (int n = 0; n < 2 * block; n++)
            {
                float y = _second.Down(input[base4 + 2 * n], input[base4 + 2 * n + 1]);
                // Shifts the 2x stream by one sample before the first stage pairs it into even and
                // odd; _pad carries that sample across chunks and calls.
                _mid[n] = _pad;
                _pad = y;
            }
            for (int n = 0; n < block; n++)
                output[start + n] = _first.Down(_mid[2 * n], _mid[2 * n + 1]);
        }
    }
}
