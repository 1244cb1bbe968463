using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Runs a module the external host made (<see cref="IExternalModuleHost.Create"/>) over the ports its
/// descriptor names: a control input reaches it, normalized over its range, when it moves, and each
/// slice goes through <see cref="IExternalModuleNode.Process"/> from inL/inR (silence where absent) to outL/outR.
/// </summary>
internal sealed class ExternalNode(ModuleInstance i, ModuleDescriptor descriptor, IExternalModuleNode node) : GraphNodes.Node(i, descriptor)
{
    private readonly float[] _silence = new float[ChannelModuleGraph.TickFrames];
    private readonly Dictionary<int, float> _sent = new();

    public override void Render(GraphContext ctx, int n)
    {
        for (var port = 0; port < Ports.Count; port++)
        {
            var p = Ports[port];
            if (p.Direction != PortDirection.Input || p.Rate != PortRate.Control || _sent.TryGetValue(port, out var sent) && sent == C(port)) continue;
            _sent[port] = C(port);
            node.SetParameter(p.Id, p.Max > p.Min ? (C(port) - p.Min) / (p.Max - p.Min) : C(port));
        }
        node.Process(InL < 0 ? _silence : L, InR < 0 ? _silence : R, 0, OL, OR, 0, n, 60.0 * ctx.SampleRate / ctx.FramesPerBeat, true, ctx.SongFrame);
    }

    public override void Reset() => node.Reset();
}
