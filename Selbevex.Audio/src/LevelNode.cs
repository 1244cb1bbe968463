using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A nested graph level as one node of the level around it: a device in a channel, a sub-device
/// or song definition behind a <c>user.</c> component. Its ports are the inner level's outer
/// ports; a port the outside wires that the inside never reads is made on demand and stays idle.
/// </summary>
internal sealed class LevelNode : GraphNode
{
    private static readonly (string In, string Out)[] Pairs = [("inL", "outL"), ("inR", "outR")];
    private readonly GraphLevel _level;
    private readonly ChainDevice? _device;

    /// <param name="device">A chain device whose <see cref="ChainDevice.Mix"/> blends its output with its input.</param>
    public LevelNode(ModuleInstance? instance, GraphLevel level, ChainDevice? device = null) : base(instance, [])
    {
        _level = level;
        _device = device;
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

    public override void Render(GraphContext ctx, int n)
    {
        _level.Render(ctx, n);
        if (_device is not { Mix: < 1f } device) return;
        var wet = Math.Max(0f, device.Mix);
        foreach (var (input, output) in Pairs)
        {
            if (!_level.Inputs.TryGetValue(input, out var dry) || !_level.Outputs.TryGetValue(output, out var sink)) continue;
            var buf = sink.Signal.Buf;
            for (var i = 0; i < n; i++) buf[i] = dry.Buf[i] + (buf[i] - dry.Buf[i]) * wet;
            sink.Signal.Ctl = buf[n - 1];
        }
    }

    public override void Reset() => _level.Reset();
}
