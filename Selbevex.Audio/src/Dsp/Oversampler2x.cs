/*
 * Doubles or halves the sample rate with one Primary halfband stage. Upsample writes two outputs
 * per input and Downsample reads two inputs per output. LatencySamples is 35, and the stage
 * history carries across calls until Reset.
 */
namespace Selbevex.Audio.Dsp;

public sealed class Oversampler2x
{
    public const int Factor = 2;

    private readonly HalfbandStage _stage = new(HalfbandFilter.Primary);

    public static int LatencySamples => 2 * HalfbandFilter.Primary.K + 1;

    public void Reset() => _stage.Reset();

    public void Upsample(ReadOnlySpan<float> input, Span<float> output)
    {
        for (int n = 0; n < input.Length; n++)
        {
            _stage.Up(input[n], out float y0, out float y1);
            output[2 * n] = y0;
            output[2 * n + 1] = y1;
        }
    }

    public void Downsample(ReadOnlySpan<float> input, Span<float> output)
    {
        for (int n = 0; n < output.Length; n++)
            output[n] = _stage.Down(input[2 * n], input[2 * n + 1]);
    }
}
