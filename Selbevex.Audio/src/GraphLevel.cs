using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// One level of a module graph: the components of a device, definition or channel, their wires,
/// and the level's own ports (wires whose module id is null). Renders a slice by running the
/// delay lines' outputs, then every node after the nodes it reads, then summing the outer outputs.
/// A loop without a delay line reads the value its source held the slice before.
/// </summary>
internal sealed class GraphLevel
{
    public readonly Dictionary<string, GraphSignal> Inputs = new(StringComparer.Ordinal);
    public readonly Dictionary<string, (GraphInput Input, GraphSignal Signal)> Outputs = new(StringComparer.Ordinal);
    public readonly Dictionary<Guid, GraphNode> Nodes = new();
    private readonly Func<string, GraphSignal>? _provide;
    private GraphNode[] _order = [];
    private GraphNode[] _delays = [];

    private GraphLevel(Func<string, GraphSignal>? provide) => _provide = provide;

    /// <summary>An outer input, created on first use (from <c>provide</c> when the level was given one).</summary>
    public GraphSignal Input(string id)
    {
        if (!Inputs.TryGetValue(id, out var signal))
        {
            Inputs[id] = signal = _provide?.Invoke(id) ?? new GraphSignal(true);
            AttachParam(id, signal);
        }
        return signal;
    }

    public (GraphInput Input, GraphSignal Signal) Output(string id)
    {
        if (!Outputs.TryGetValue(id, out var output))
            Outputs[id] = output = (new GraphInput(), new GraphSignal(true));
        return output;
    }

    public static GraphLevel Build(GraphBuilder builder, IReadOnlyList<ModuleInstance> components, IReadOnlyList<Wire> wires,
        Func<string, GraphSignal>? provide) =>
        Compose(components.Select(c => (c.Id, builder.Node(c))).ToList(), wires, provide);

    /// <summary>A level over nodes already made (null ones are left out), joined by the wires.</summary>
    public static GraphLevel Compose(IReadOnlyList<(Guid Id, GraphNode? Node)> made, IReadOnlyList<Wire> wires,
        Func<string, GraphSignal>? provide)
    {
        var level = new GraphLevel(provide);
        var nodes = new List<GraphNode>();
        foreach (var (id, node) in made)
        {
            if (node is null || !level.Nodes.TryAdd(id, node)) continue;
            nodes.Add(node);
        }

        foreach (var wire in wires)
        {
            GraphSignal source;
            (float, float) range;
            GraphNode? from = null;
            if (wire.FromModuleId is not { } fromId)
            {
                source = level.Input(wire.FromPortId);
                range = OuterRange(wire.FromPortId);
            }
            else if (level.Nodes.TryGetValue(fromId, out from) && from.OutputPort(wire.FromPortId) is var port and >= 0)
            {
                source = from.Io[port];
                range = from.OutputRange(port);
            }
            else continue;

            if (wire.ToModuleId is not { } toId)
                level.Output(wire.ToPortId).Input.Add(source, wire.ScaleMin, wire.ScaleMax, range);
            else if (level.Nodes.TryGetValue(toId, out var to) && to.InputPort(wire.ToPortId) is var input and >= 0)
            {
                to.Inputs[input]!.Add(source, wire.ScaleMin, wire.ScaleMax, range);
                if (from is not null) to.After.Add(from);
            }
        }

        RouteNode.Link(nodes);
        level.Order(nodes);
        return level;
    }

    /// <summary>The range a scaled wire reads an outer input over: note pitch 0..127, audio ±1, else 0..1.</summary>
    private static (float, float) OuterRange(string port) => port switch
    {
        ChainMath.NotesPitchPort => (0f, 127f),
        "inL" or "inR" or "keyL" or "keyR" => (-1f, 1f),
        _ => (0f, 1f),
    };

    /// <summary>A parameter port (<c>p:component:port</c>) drives that component's input from outside.</summary>
    public void AttachParam(string id, GraphSignal signal)
    {
        if (ChainMath.TryParseParamPortId(id, out var component, out var port)
            && Nodes.TryGetValue(component, out var node) && node.InputPort(port) is var index and >= 0)
            node.Inputs[index]!.Sources.Add((signal, 1f, 0f));
    }

    private void Order(List<GraphNode> nodes)
    {
        var order = new List<GraphNode>();
        var state = new Dictionary<GraphNode, bool>(ReferenceEqualityComparer.Instance);
        void Visit(GraphNode node)
        {
            // A node met again while still on the walk closes a loop: it keeps the slice-old value.
            if (!state.TryAdd(node, false)) return;
            foreach (var before in node.After)
                if (!before.Feedback) Visit(before);
            state[node] = true;
            if (!node.Feedback) order.Add(node);
        }
        foreach (var node in nodes) Visit(node);
        _delays = nodes.Where(n => n.Feedback).ToArray();
        order.AddRange(_delays);
        _order = order.ToArray();
    }

    public void Render(GraphContext ctx, int n)
    {
        foreach (var node in _delays) node.RenderOut(ctx, n);
        foreach (var node in _order)
        {
            node.Pull(ctx, n);
            node.Render(ctx, n);
        }
        foreach (var (input, signal) in Outputs.Values) input.Fill(signal, n, ctx, true);
        if (AudioTaps.ThreadFeeds) Tap(ctx, n);
    }

    /// <summary>
    /// Hands each active tap on a node of this level that node's block of its port(s), at the block's stream frame.
    /// Inside a voice the block is added to the device's sum in <see cref="GraphContext.VoiceTapSums"/> instead.
    /// </summary>
    private void Tap(GraphContext ctx, int n)
    {
        foreach (var tap in AudioTaps.Active)
        {
            if (!Nodes.TryGetValue(tap.Module, out var node)) continue;
            int Port(string id) => node.Find(id, PortDirection.Output) is var i and >= 0 ? i : node.FindInput(id);
            int a = Port(tap.PortA), b = tap.PortB is null ? -1 : Port(tap.PortB);
            if (a < 0 || (b < 0 && tap.PortB is not null)) continue;
            var first = node.Io[a].Buf.AsSpan(0, n);
            var second = b < 0 ? default : node.Io[b].Buf.AsSpan(0, n);
            if (ctx.Voice is null) Write(ctx, tap, first, second);
            else
            {
                var at = ctx.VoiceTapSums.FindIndex(s => s.Tap == tap);
                if (at < 0) ctx.VoiceTapSums.Add((tap, new float[n], new float[second.Length]));
                var (_, sumA, sumB) = ctx.VoiceTapSums[at < 0 ? ^1 : at];
                for (var i = 0; i < n; i++) sumA[i] += first[i];
                for (var i = 0; i < second.Length; i++) sumB[i] += second[i];
            }
        }
    }

    /// <summary>Writes a block to the tap at the stream frame of the slice.</summary>
    public static void Write(GraphContext ctx, AudioTap tap, ReadOnlySpan<float> first, ReadOnlySpan<float> second)
    {
        var position = AudioTaps.PositionOf(ctx.Frame);
        if (position < 0) tap.Write(first, second);
        else tap.Write(position, first, second);
    }

    public void Reset()
    {
        foreach (var node in _order) node.Reset();
    }
}
