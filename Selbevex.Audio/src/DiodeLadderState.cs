namespace Selbevex.Audio;

/// <summary>
/// Runtime state of one <c>fx.diodeladder</c>: per side, a cascade of one-pole low passes
/// (trapezoidal) fed back from its last output through a tanh, the input driven into a tanh too.
/// </summary>
internal sealed class DiodeLadderState
{
    private readonly int _sampleRate;
    private readonly float[] _stages = new float[8];
    private readonly float[] _last = new float[2];

    public DiodeLadderState(int sampleRate) => _sampleRate = sampleRate;

    public void Reset()
    {
        Array.Clear(_stages);
        Array.Clear(_last);
    }

    public void Render(float cutoff, float resonance, float drive, bool transistor, float[] inL, float[] inR, int n,
        float[] outL, float[] outR)
    {
        var (poles, k) = DiodeLadderModule.Shape(resonance, transistor);
        var g = MathF.Tan(MathF.PI * Math.Clamp(cutoff, 20f, _sampleRate * 0.49f) / _sampleRate);
        var a = g / (1f + g);
        var gain = 1f + 4f * Math.Clamp(drive, 0f, 1f);
        // The ladder's passband falls by 1 + k; a quarter of that is made up.
        var makeUp = 1f + 0.25f * k;
        for (var side = 0; side < 2; side++)
        {
            var input = side == 0 ? inL : inR;
            var output = side == 0 ? outL : outR;
            for (var i = 0; i < n; i++)
            {
                var x = MathF.Tanh(input[i] * gain) / MathF.Tanh(gain) - k * MathF.Tanh(_last[side]);
                for (var p = 0; p < poles; p++)
                {
                    ref var s = ref _stages[side * 4 + p];
                    var v = (x - s) * a;
                    x = v + s;
                    s = x + v;
                }
                _last[side] = x;
                output[i] = DenormalGuard.Flush(x * makeUp);
            }
        }
    }
}
