using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A nested graph level as one node of the level around it: a device in a channel, a sub-device
/// or song definition behind a <c>user.</c> component. Its ports are the inner level's outer
/// ports; a port the outside wires that the inside never reads is made on demand and stays idle.
/// </summary>
internal sealed class LevelNode : GraphNode
{
    private readonly GraphLevel _level;

    public LevelNode(ModuleInstance? instance, GraphLevel level) : base(instance, [])
    {
        _level = level;
        foreach (var id in level.Inputs.Keys.ToList()) InputPort(id);
        foreach (var id in level.Outputs.Keys.ToList()) OutputPort(id);
    }

    public override int InputPort(string id)
    {
        var index = Find(id, PortDirection.Input);
        if (index >= 0) return index;
        index = AddPort(new PortDescriptor { Id = id, Name = id, Direction = PortDirection.Input, Rate = PortRate.Audio });
        Io[index] = _level.Input(id);
        Io[index].Audio = true;
        return index;
    }

    public override int OutputPort(string id)
    {
        var index = Find(id, PortDirection.Output);
        if (index >= 0) return index;
        index = AddPort(new PortDescriptor { Id = id, Name = id, Direction = PortDirection.Output, Rate = PortRate.Audio });
        Io[index] = _level.Output(id).Signal;
        return index;
    }

    public override void Render(GraphContext ctx, int n) => _level.Render(ctx, n);

    public override void Reset() => _level.Reset();
}
