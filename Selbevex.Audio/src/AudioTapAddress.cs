using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A floating module editor's tap address — which module and port set a console
/// reads. <paramref name="Ports"/> is one port name, or "A+B" for the mono sum of two
/// ports.
/// </summary>
public readonly record struct TapAddress(Guid Module, string Ports);

/// <summary>
/// The pure derivation of a floating editor's tap from its device or module (issue
/// #393). Stateless and side-effect-free. Devices use their stereo input and output
/// pairs; components use their first audio-rate ports in the given direction.
/// </summary>
public static class TapAddresses
{
    /// <summary>A device's stereo input pair; a line generator has no input, so it
    /// gets none.</summary>
    public static TapAddress? DeviceInput(ChainDevice device)
        => device.Kind == ChainDeviceKind.LineGenerator
            ? null
            : new TapAddress(device.Id, "inL+inR");

    /// <summary>A device module's stereo output pair.</summary>
    public static TapAddress? DeviceOutput(ChainDevice device)
        => new(device.Id, "outL+outR");

    /// <summary>A component's audio input: the descriptor's first audio-rate input
    /// port, summed to mono with the second when there is one.</summary>
    public static TapAddress? ComponentInput(ModuleInstance component)
        => FirstAudio(component, PortDirection.Input);

    /// <summary>A component's audio output ports, same derivation.</summary>
    public static TapAddress? ComponentOutput(ModuleInstance component)
        => FirstAudio(component, PortDirection.Output);

    /// <summary>
    /// Ports are taken in descriptor order; a third matching port is never used.
    /// </summary>
    private static TapAddress? FirstAudio(ModuleInstance component, PortDirection direction)
    {
        // A component whose descriptor is not registered gets no tap rather than a guessed port.
        var descriptor = ModuleRegistry.Find(component);
        if (descriptor is null) return null;
        string? first = null;
        foreach (var port in descriptor.Ports)
        {
            if (port.Direction != direction || port.Rate != PortRate.Audio) continue;
            if (first is null) first = port.Id;
            else return new TapAddress(component.Id, first + "+" + port.Id); // stereo: sum
        }
        // Null when the component has no audio-rate port in that direction.
        return first is null ? null : new TapAddress(component.Id, first);
    }
}
