using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// <c>fx.chain</c>: a lane of devices inside a device, run in series from its stereo input to its
/// stereo output (an empty lane passes its input through). The devices live in the component's
/// <see cref="ModuleInstance.Chain"/>.
/// </summary>
public static class ModuleChain
{
    public const string TypeId = "fx.chain";

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };

    /// <summary>A new, empty lane component.</summary>
    public static ModuleInstance Create(string name, float x, float y) =>
        new() { ModuleTypeId = TypeId, Name = name, EditorX = x, EditorY = y };

    /// <summary>A device's lane components, in component order (none for a null device).</summary>
    public static IReadOnlyList<ModuleInstance> In(ChainDevice? device) =>
        device?.Components.Where(c => c.ModuleTypeId == TypeId).ToList() ?? [];

    /// <summary>
    /// The device with each non-empty lane opened up: its members become sub-devices behind
    /// placeholder components wired in series, taking the lane's incoming and outgoing wires.
    /// The device itself is left as it is; one with no members in any lane comes back unchanged.
    /// </summary>
    public static ChainDevice Expand(ChainDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (!device.Components.Exists(c => c.ModuleTypeId == TypeId && c.Chain.Count > 0)) return device;
        var expanded = new ChainDevice
        {
            Id = device.Id, Name = device.Name, Kind = device.Kind, MaxVoices = device.MaxVoices, Mix = device.Mix,
            SourceDefinitionId = device.SourceDefinitionId, CustomPorts = device.CustomPorts,
            SubDevices = new List<ChainDevice>(device.SubDevices),
        };
        var heads = new Dictionary<Guid, Guid>();
        var tails = new Dictionary<Guid, Guid>();
        foreach (var component in device.Components)
        {
            if (component.ModuleTypeId != TypeId || component.Chain.Count == 0)
            {
                expanded.Components.Add(component);
                continue;
            }
            ChainDevice? previous = null;
            foreach (var member in component.Chain)
            {
                expanded.Components.Add(new ModuleInstance { Id = member.Id, ModuleTypeId = ModuleRegistry.UserPrefix + member.Id, Name = member.Name });
                expanded.SubDevices.Add(member);
                if (previous is not null)
                {
                    expanded.Wires.Add(new Wire { FromModuleId = previous.Id, FromPortId = "outL", ToModuleId = member.Id, ToPortId = "inL" });
                    expanded.Wires.Add(new Wire { FromModuleId = previous.Id, FromPortId = "outR", ToModuleId = member.Id, ToPortId = "inR" });
                }
                previous = member;
            }
            heads[component.Id] = component.Chain[0].Id;
            tails[component.Id] = component.Chain[^1].Id;
        }
        foreach (var wire in device.Wires)
        {
            var copy = new Wire
            {
                Id = wire.Id, FromModuleId = wire.FromModuleId, FromPortId = wire.FromPortId, ToModuleId = wire.ToModuleId,
                ToPortId = wire.ToPortId, ScaleMin = wire.ScaleMin, ScaleMax = wire.ScaleMax,
            };
            if (wire.ToModuleId is { } to && heads.TryGetValue(to, out var head)) copy.ToModuleId = head;
            if (wire.FromModuleId is { } from && tails.TryGetValue(from, out var tail)) copy.FromModuleId = tail;
            expanded.Wires.Add(copy);
        }
        return expanded;
    }
}
