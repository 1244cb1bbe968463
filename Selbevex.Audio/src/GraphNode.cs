using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// One component as the graph runs it: its ports (from its <see cref="ModuleDescriptor"/>), one
/// <see cref="GraphSignal"/> per port and one <see cref="GraphInput"/> per input port. A subclass
/// renders a slice from its inputs' signals into its outputs' signals.
/// </summary>
internal abstract class GraphNode
{
    public readonly List<PortDescriptor> Ports = new();
    public readonly List<GraphSignal> Io = new();
    public readonly List<GraphInput?> Inputs = new();

    /// <summary>Nodes whose outputs this one reads; they render first.</summary>
    public readonly List<GraphNode> After = new();

    public ModuleInstance? Instance { get; }

    protected GraphNode(ModuleInstance? instance, IEnumerable<PortDescriptor> ports)
    {
        Instance = instance;
        foreach (var port in ports) AddPort(port);
    }

    /// <summary>A delay line whose output comes from its past input: it renders its output before
    /// anything else in its level and takes its input last, so a loop through it is legal.</summary>
    public virtual bool Feedback => false;

    public virtual void Reset() { }

    public abstract void Render(GraphContext ctx, int n);

    /// <summary>For a <see cref="Feedback"/> node: writes its outputs from its state.</summary>
    public virtual void RenderOut(GraphContext ctx, int n) { }

    /// <summary>The range a scaled wire reads this output over.</summary>
    public virtual (float Min, float Max) OutputRange(int port)
    {
        var p = Ports[port];
        return p.Max > p.Min ? (p.Min, p.Max) : p.Rate == PortRate.Audio ? (-1f, 1f) : (0f, 1f);
    }

    public virtual int InputPort(string id) => Find(id, PortDirection.Input);

    public virtual int OutputPort(string id) => Find(id, PortDirection.Output);

    /// <summary>An input port the node already has, or -1 (never makes one).</summary>
    public int FindInput(string id) => Find(id, PortDirection.Input);

    protected int AddPort(PortDescriptor port)
    {
        Ports.Add(port);
        Io.Add(new GraphSignal(port.Rate == PortRate.Audio));
        Inputs.Add(port.Direction == PortDirection.Input
            ? new GraphInput
            {
                Instance = Instance, ParamId = port.Id, Default = port.Default,
                KeySide = port.Rate == PortRate.Audio ? port.Id switch { "keyL" => 0, "keyR" => 1, _ => -1 } : -1,
            }
            : null);
        return Ports.Count - 1;
    }

    protected internal int Find(string id, PortDirection direction)
    {
        for (var i = 0; i < Ports.Count; i++)
            if (Ports[i].Direction == direction && Ports[i].Id == id) return i;
        return -1;
    }

    /// <summary>Sums every input for the slice and moves control outputs on to a new slice.</summary>
    public void Pull(GraphContext ctx, int n)
    {
        for (var i = 0; i < Ports.Count; i++)
        {
            if (Inputs[i] is { } input) input.Fill(Io[i], n, ctx, Io[i].Audio);
            else if (!Io[i].Audio) Io[i].Prev = Io[i].Ctl;
        }
    }

    /// <summary>The index of a port the node's descriptor must have.</summary>
    protected int P(string id)
    {
        for (var i = 0; i < Ports.Count; i++)
            if (Ports[i].Id == id) return i;
        throw new InvalidOperationException($"{Instance?.ModuleTypeId} has no port {id}");
    }

    protected float C(int port) => Io[port].Ctl;
    protected float[] A(int port) => Io[port].Buf;
    protected bool On(int port) => Io[port].Ctl >= 0.5f;
    protected bool Wired(int port) => Inputs[port]?.Sources.Count > 0;
    protected void Set(int port, float value) => Io[port].Ctl = value;
}
