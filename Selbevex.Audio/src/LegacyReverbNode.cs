using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Runs <c>fx.reverb</c> (<see cref="LegacyEffectModules.ReverbDescriptor"/>) as the legacy channel strip
/// plays its reverb: the chosen <see cref="LegacyReverbLibrary"/> preset's taps per side, each at an eighth
/// of its milliseconds and half its damp, read from the side's own output (so they feed back) and added to
/// the input at <c>amount</c>.
/// </summary>
internal sealed class LegacyReverbNode : GraphNodes.Node
{
    private static readonly string[] Presets = ["Room", "Big Room", "Chamber 1", "Chamber 2"];
    private readonly int _sampleRate;
    private readonly Side _left = new(), _right = new();
    private int _preset = -1;

    public LegacyReverbNode(ModuleInstance i, GraphContext ctx) : base(i, LegacyEffectModules.ReverbDescriptor) => _sampleRate = ctx.SampleRate;

    public override void Render(GraphContext ctx, int n)
    {
        var preset = Math.Clamp((int)MathF.Round(C(P("preset"))), 0, Presets.Length - 1);
        if (preset != _preset)
        {
            _preset = preset;
            var taps = LegacyReverbLibrary.Get(Presets[preset]);
            _left.Tune(taps.Left, _sampleRate);
            _right.Tune(taps.Right, _sampleRate);
        }
        var amount = C(P("amount"));
        _left.Render(L, OL, n, amount);
        _right.Render(R, OR, n, amount);
    }

    public override void Reset()
    {
        _left.Clear();
        _right.Clear();
    }

    private sealed class Side
    {
        private int[] _delays = [];
        private float[] _damps = [];
        private float[] _ring = new float[1];
        private int _at;

        public void Tune(LegacyReverbLibrary.ReverbTap[] taps, int sampleRate)
        {
            _delays = taps.Select(t => Math.Max(1, (int)(t.Milliseconds * sampleRate / 1000f / 8f))).ToArray();
            _damps = taps.Select(t => t.Damp / 2f).ToArray();
            _ring = new float[_delays.Max() + 1];
            _at = 0;
        }

        public void Clear() => Array.Clear(_ring);

        public void Render(float[] input, float[] output, int n, float amount)
        {
            for (var k = 0; k < n; k++)
            {
                var wet = 0f;
                for (var t = 0; t < _delays.Length; t++)
                    wet += _ring[(_at - _delays[t] + _ring.Length) % _ring.Length] * _damps[t];
                var sample = DenormalGuard.Flush(input[k] + wet * amount);
                output[k] = sample;
                _ring[_at] = sample;
                _at = (_at + 1) % _ring.Length;
            }
        }
    }
}
