namespace Selbevex.Audio;

using Selbevex.Core;

/// <summary>
/// Stereo gate with look-ahead. The ports, meters and primary controls come
/// from the <see cref="GateModule"/> descriptor used by the plain gate, so
/// the two read and behave identically in the designer; a look-ahead port is
/// added ahead of the outputs.
/// </summary>
public static class Gate2Module
{
    /// <summary>
    /// This id is distinct from the plain gate's "fx.gate".
    /// </summary>
    public const string TypeId = "fx.gate2";
    /// <summary>
    /// Port id for look-ahead. It is inserted between the shared inputs and the outputs.
    /// </summary>
    public const string PortLookahead = "lookahead";

    /// <summary>Longest look-ahead in seconds.</summary>
    public const float MaxLookahead = 0.005f;

    /// <summary>
    /// Frames of latency this gate reports, the same as the stereo limiter's.
    /// </summary>
    public static int LatencyFrames(int sampleRate)
        => Limiter2Module.LatencyFrames(sampleRate);

    /// <summary>
    /// Copies the gate's inputs, adds look-ahead, then appends the outputs, so the outputs stay
    /// last.
    /// </summary>
    private static ModuleDescriptor BuildDescriptor()
    {
        var ports = new List<PortDescriptor>();

        foreach (var port in GateModule.Descriptor.Ports)
        {
            if (port.Direction != PortDirection.Output)
            {
                ports.Add(port);
            }
        }

        ports.Add(new PortDescriptor
        {
            Id = PortLookahead, Name = "Lookahead", Direction = PortDirection.Input, Rate = PortRate.Control,
            Default = 0f, Min = 0f, Max = MaxLookahead, Kind = PortKind.Seconds, Unit = ValueUnit.Seconds,
        });

        foreach (var port in GateModule.Descriptor.Ports)
        {
            if (port.Direction == PortDirection.Output)
            {
                ports.Add(port);
            }
        }

        // The latency is the full delay at any look-ahead setting, so the host's compensation does
        // not change when the control moves.
        return new ModuleDescriptor
        {
            TypeId = TypeId,
            PrimaryPorts = GateModule.Descriptor.PrimaryPorts,
            DeclaredLatencyFrames = (_, sampleRate) => LatencyFrames(sampleRate),
            Meters = GateModule.Descriptor.Meters,
            Ports = ports.ToArray(),
        };
    }

    /// <summary>
    /// Built once at type initialisation and read by GateModule.Descriptor. GateModule's static
    /// data must therefore be ready before this runs.
    /// </summary>
    public static readonly ModuleDescriptor Descriptor = BuildDescriptor();
}
