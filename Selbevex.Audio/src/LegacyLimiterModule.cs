using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The legacy limiter on the master channel. The renderer's mixdown applies it from the settings
/// it reads here, so the device holds only settings: one control instance per control, named after
/// it with its value in "value", beside the "fx.legacylimiter" core, laid out as
/// StockEffects.BuildLegacyLimiter lays out the stock "Legacy Limiter", so StockEffects.GetControl
/// and SetControl read and write it too.
/// </summary>
public static class LegacyLimiterModule
{
    public const string TypeId = "fx.legacylimiter";

    /// <summary>
    /// The stock "Legacy Limiter" definition's id, recorded as the device's source as
    /// StockEffects.DeviceFrom records it.
    /// </summary>
    internal static readonly Guid DefinitionId = Guid.Parse("5f0c0000-1000-4000-8000-000000000007");

    /// <summary>
    /// StockEffects.LegacyLimiterControls: name, core port, range and default. A selector (Choices
    /// above 0) stores its raw index; a dial stores its 0..1 fraction of Min..Max.
    /// </summary>
    private static readonly (string Name, string Port, float Min, float Max, float Default, int Choices)[] Controls =
    [
        ("Staging", "staging", 0, 2, 0, 3),
        ("Attack", "down", 0.1f, 8f, 1f, 0),
        ("Release", "up", 0.1f, 8f, 1f, 0),
        ("Ceiling", "ceiling", 0.1f, 1f, 1f, 0),
        ("Recovery", "recovery", 0, 1, 1, 2),
        ("Window", "window", 0, 1, 0, 2),
    ];

    /// <summary>True for a device holding the legacy limiter's core, made here or from the stock
    /// catalogue.</summary>
    /// <summary>
    /// The core's ports: stereo in and out and one control per setting. The limiting itself is the
    /// renderer's (it reads the settings through <see cref="ReadFrom"/>), so in a graph the core
    /// passes its input through.
    /// </summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            .. Controls.Select(c => new PortDescriptor
            {
                Id = c.Port, Name = c.Name, Direction = PortDirection.Input, Rate = PortRate.Control, Default = c.Default,
                Min = c.Min, Max = c.Max, Kind = c.Choices > 0 ? PortKind.Choice : PortKind.Generic,
            }),
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };

    public static bool IsLimiter(ChainDevice device)
        => device is not null && device.Components.Exists(c => c.ModuleTypeId == TypeId);

    /// <param name="legacyStaging">True stages the gain as the legacy program did (two taps);
    /// false applies it to the output only. Every other control starts at its default.</param>
    public static ChainDevice CreateDevice(bool legacyStaging)
    {
        var device = new ChainDevice
        {
            Name = "Legacy Limiter",
            Kind = ChainDeviceKind.Effect,
            Category = "Dynamics",
            SourceDefinitionId = DefinitionId,
        };
        var core = new ModuleInstance { ModuleTypeId = TypeId, Name = "Legacy Limiter core", EditorX = 320f, EditorY = 20f };
        for (int i = 0; i < Controls.Length; i++)
        {
            var control = Controls[i];
            float value = i == 0 ? (legacyStaging ? 0f : 1f) : control.Default;
            var instance = new ModuleInstance
            {
                ModuleTypeId = control.Choices > 0 ? "ctl.selector" : "ctl.dial",
                Name = control.Name,
                EditorX = 20f,
                EditorY = 20f + i * 70f,
            };
            instance.Params["value"] = control.Choices > 0 ? value : (value - control.Min) / (control.Max - control.Min);
            if (control.Choices > 0)
                instance.Params["count"] = control.Choices;
            device.Components.Add(instance);
            // A dial's wire scales its 0..1 onto the control's range; a selector's index passes as it is.
            device.Wires.Add(new Wire
            {
                FromModuleId = instance.Id, FromPortId = "out", ToModuleId = core.Id, ToPortId = control.Port,
                ScaleMin = control.Choices > 0 ? null : control.Min, ScaleMax = control.Choices > 0 ? null : control.Max,
            });
        }

        // The core follows the controls, and a wire end without a module is the device's own port.
        device.Components.Add(core);
        device.Wires.Add(new Wire { ToModuleId = core.Id, ToPortId = "inL", FromPortId = "inL" });
        device.Wires.Add(new Wire { ToModuleId = core.Id, ToPortId = "inR", FromPortId = "inR" });
        device.Wires.Add(new Wire { FromModuleId = core.Id, FromPortId = "outL", ToPortId = "outL" });
        device.Wires.Add(new Wire { FromModuleId = core.Id, FromPortId = "outR", ToPortId = "outR" });
        return device;
    }

    /// <summary>
    /// The settings of the first legacy limiter in the channel's chain. A channel without one, or
    /// no channel, gets <see cref="LegacyLimiterSettings.Legacy"/>, the renderer's own default.
    /// </summary>
    public static LegacyLimiterSettings ReadFrom(Channel? channel)
    {
        var device = channel?.Chain.Find(IsLimiter);
        if (device is null)
            return LegacyLimiterSettings.Legacy;
        return new LegacyLimiterSettings
        {
            Staging = (LegacyLimiterStaging)Math.Clamp((int)MathF.Round(Read(device, 0)), 0, 2),
            Down = Read(device, 1),
            Up = Read(device, 2),
            Ceiling = Read(device, 3),
            PerBarRecovery = Read(device, 4) >= 0.5f,
            WholeBar = Read(device, 5) >= 0.5f,
        };
    }

    /// <summary>A control's value in its own units (a selector's index), or its default when the
    /// device lacks it.</summary>
    private static float Read(ChainDevice device, int index)
    {
        var control = Controls[index];
        var instance = device.Components.Find(c => c.Name == control.Name);
        if (instance is null || !instance.Params.TryGetValue("value", out var v))
            return control.Default;
        return control.Choices > 0 ? v : control.Min + v * (control.Max - control.Min);
    }
}
