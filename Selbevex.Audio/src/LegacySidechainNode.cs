using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Runs <c>fx.sidechain</c> (<see cref="LegacyEffectModules.SidechainDescriptor"/>): ducks its input under
/// the key (the channel's key source, else what is wired to <c>scL</c>/<c>scR</c>), followed at once on
/// the way up and over <see cref="ReleaseSeconds"/> on the way down and scaled by <c>keyLevel</c>.
/// <c>fader</c> is how deep a full key ducks; <c>inverse</c> opens under the key instead. With no key
/// the follower releases, or with <c>absentKey</c> on "Pass through" the input passes untouched.
/// </summary>
internal sealed class LegacySidechainNode(ModuleInstance i, GraphContext ctx) : GraphNodes.Node(i, LegacyEffectModules.SidechainDescriptor)
{
    private const float ReleaseSeconds = 0.12f;
    private readonly float _release = MathF.Exp(-1f / (ReleaseSeconds * ctx.SampleRate));
    private float _level;

    public override void Render(GraphContext ctx, int n)
    {
        int scL = P("scL"), scR = P("scR");
        var wired = Wired(scL) || Wired(scR);
        if (!ctx.HasKey && !wired && On(P("absentKey")))
        {
            Array.Copy(L, OL, n);
            Array.Copy(R, OR, n);
            return;
        }
        float[]? keyL = ctx.HasKey ? ctx.KeyL : wired ? A(scL) : null, keyR = ctx.HasKey ? ctx.KeyR : wired ? A(scR) : null;
        float depth = Math.Clamp(C(P("fader")), 0f, 1f), keyLevel = C(P("keyLevel"));
        var inverse = On(P("inverse"));
        for (var k = 0; k < n; k++)
        {
            var key = keyL is null ? 0f : MathF.Max(MathF.Abs(keyL[k]), MathF.Abs(keyR![k])) * keyLevel;
            _level = key > _level ? key : DenormalGuard.Flush(_level * _release);
            var duck = MathF.Min(1f, _level);
            var gain = 1f - depth * (inverse ? 1f - duck : duck);
            OL[k] = L[k] * gain;
            OR[k] = R[k] * gain;
        }
    }

    public override void Reset() => _level = 0f;
}
