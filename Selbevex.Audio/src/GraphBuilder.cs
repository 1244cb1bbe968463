using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Turns devices, definitions and components into graph levels and nodes: stock types through
/// <see cref="ModuleRegistry"/>, <c>user.</c> types into nested levels (a sub-device of the device
/// being built first, then a song definition), <c>fx.chain</c> lanes through
/// <see cref="ModuleChain.Expand"/>. Every node is listed under its component's id so automation
/// lanes can reach it, in every voice.
/// </summary>
internal sealed class GraphBuilder
{
    private readonly GraphContext _ctx;
    private readonly HashSet<Guid> _stack = new();
    private Dictionary<Guid, ChainDevice> _subDevices = new();
    private uint _seed = 0x9E3779B9u;

    public GraphBuilder(GraphContext ctx) => _ctx = ctx;

    public Dictionary<Guid, List<GraphNode>> ByInstance { get; } = new();

    /// <summary>Why a component built since this was last cleared cannot run: no one knows its type, or its host cannot make it.</summary>
    public string? Unavailable { get; set; }

    public GraphNode? Node(ModuleInstance component)
    {
        // Each node made gets its own seed, in build order, so noise and drift differ between voices
        // yet come out the same every time the graph is built or restored.
        _ctx.Seed = _seed = unchecked(_seed * 1664525u + 1013904223u);
        string? reason = null;
        var node = ModuleRegistry.IsUserType(component.ModuleTypeId)
            ? Nested(component)
            : ModuleRegistry.CreateNode(component, _ctx, out reason);
        Unavailable ??= reason;
        if (node is null) return null;
        if (!ByInstance.TryGetValue(component.Id, out var list)) ByInstance[component.Id] = list = new();
        list.Add(node);
        return node;
    }

    private GraphNode? Nested(ModuleInstance component)
    {
        // A definition that contains itself is left out rather than expanded without end.
        if (!Guid.TryParse(component.ModuleTypeId["user.".Length..], out var id) || !_stack.Add(id)) return null;
        try
        {
            if (_subDevices.TryGetValue(id, out var sub))
                return new LevelNode(component, Device(sub, null));
            var definition = ModuleRegistry.FindDefinition(component.ModuleTypeId, _ctx.Definitions);
            return definition is null
                ? null
                : new LevelNode(component, Device(ModuleRegistry.AsDevice(definition), null));
        }
        finally
        {
            _stack.Remove(id);
        }
    }

    /// <summary>A device's own level, with its lanes expanded and its sub-devices in reach.</summary>
    public GraphLevel Device(ChainDevice device, Func<string, GraphSignal>? provide)
    {
        var expanded = ModuleChain.Expand(device);
        var saved = _subDevices;
        _subDevices = new Dictionary<Guid, ChainDevice>(saved);
        Collect(expanded, _subDevices);
        try
        {
            return GraphLevel.Build(this, expanded.Components, expanded.Wires, provide);
        }
        finally
        {
            _subDevices = saved;
        }
    }

    private static void Collect(ChainDevice device, Dictionary<Guid, ChainDevice> into)
    {
        foreach (var sub in device.SubDevices)
        {
            into[sub.Id] = sub;
            Collect(sub, into);
        }
    }
}
