/*
 * Declares port layouts for the single-module effects and builds chain devices that each wrap one
 * module instance of an effect type. Each descriptor pairs a stereo audio input and output with
 * control inputs built by small helpers. The device factories add the module plus wires that join
 * its inL/inR and outL/outR to ports of the same names, with no module id on the other end. The
 * type id constants link descriptors, catalog entries and devices, so a rename has to go through
 * the shared constant.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The legacy single-device effects, each a catalog entry the ModuleRack rack can host alone.
/// </summary>
public static class LegacyEffectModules
{
    /// <summary>
    /// Each constant is the ModuleTypeId given to the device built for that effect, and most also
    /// serve as a descriptor's TypeId here.
    /// </summary>
    public const string FilterTypeId = "fx.filter";
    public const string RateCrushTypeId = "fx.ratecrush";
    public const string BitCrushTypeId = "fx.bitcrush";
    public const string ClipperTypeId = "fx.clipper";
    public const string EchoTypeId = "fx.echo";
    public const string ReverbTypeId = "fx.reverb";
    public const string SidechainTypeId = "fx.sidechain";
    public const string FlangerTypeId = "fx.flanger";
    public const string ChorusTypeId = "fx.chorus";

    /// <summary>
    /// Each choice port here sets Min to 0 and Max to the last index of its label array; for
    /// example, the four reverb presets give Max 3.
    /// </summary>
    private static readonly string[] FilterKindChoices = ["Low pass", "High pass"];
    private static readonly string[] OffOn = ["Off", "On"];
    private static readonly string[] AbsentKeyChoices = ["Release", "Pass through"];
    private static readonly string[] KeyFaderChoices = ["Ignore", "Follow source"];
    private static readonly string[] ReverbPresetChoices = ["Room", "Big Room", "Chamber 1", "Chamber 2"];

    /// <summary>
    /// Kind selects between the two labels. Amount is a Level-kind control from 0 to 1 with a
    /// default of 0.
    /// </summary>
    public static readonly ModuleDescriptor FilterDescriptor = new()
    {
        TypeId = FilterTypeId,
        Ports = new[]
        {
            AudioIn("inL", "In L"), AudioIn("inR", "In R"),
            new PortDescriptor
            {
                Id = "kind", Name = "Kind", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = FilterKindChoices,
            },
            Ramped("amount", "Amount", 0f, 0f, 1f),
            AudioOut("outL", "Out L"), AudioOut("outR", "Out R"),
        },
    };

    /// <summary>
    /// Rate crush and bit crush share one layout: stereo audio plus a single amount from 0 to 1.
    /// </summary>
    public static readonly ModuleDescriptor RateCrushDescriptor = new()
    {
        TypeId = RateCrushTypeId,
        Ports = new[]
        {
            AudioIn("inL", "In L"), AudioIn("inR", "In R"),
            Ramped("amount", "Amount", 0f, 0f, 1f),
            AudioOut("outL", "Out L"), AudioOut("outR", "Out R"),
        },
    };

    public static readonly ModuleDescriptor BitCrushDescriptor = new()
    {
        TypeId = BitCrushTypeId,
        Ports = new[]
        {
            AudioIn("inL", "In L"), AudioIn("inR", "In R"),
            Ramped("amount", "Amount", 0f, 0f, 1f),
            AudioOut("outL", "Out L"), AudioOut("outR", "Out R"),
        },
    };

    /// <summary>
    /// The clipper's amount stops at 0.99, the same ceiling ClipperState clamps to, so its rail 1 -
    /// amount stays above zero.
    /// </summary>
    public static readonly ModuleDescriptor ClipperDescriptor = new()
    {
        TypeId = ClipperTypeId,
        Ports = new[]
        {
            AudioIn("inL", "In L"), AudioIn("inR", "In R"),
            Ramped("amount", "Amount", 0f, 0f, 0.99f),
            AudioOut("outL", "Out L"), AudioOut("outR", "Out R"),
        },
    };

    /// <summary>
    /// The tick inputs default to 3 of 16 and use the Generic kind rather than Level. The left port
    /// keeps the id ticks, and only the right port is suffixed.
    /// </summary>
    public static readonly ModuleDescriptor EchoDescriptor = new()
    {
        TypeId = EchoTypeId,
        Ports = new[]
        {
            AudioIn("inL", "In L"), AudioIn("inR", "In R"),
            Ramped("ticks", "Ticks L", 3f, 0f, 16f, PortKind.Generic),
            Ramped("ticksR", "Ticks R", 3f, 0f, 16f, PortKind.Generic),
            Ramped("amount", "Amount", 0f, 0f, 1f),
            AudioOut("outL", "Out L"), AudioOut("outR", "Out R"),
        },
    };

    /// <summary>
    /// The preset defaults to 1, the index of Big Room in the label array.
    /// </summary>
    public static readonly ModuleDescriptor ReverbDescriptor = new()
    {
        TypeId = ReverbTypeId,
        Ports = new[]
        {
            AudioIn("inL", "In L"), AudioIn("inR", "In R"),
            new PortDescriptor
            {
                Id = "preset", Name = "Preset", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 1f, Min = 0f, Max = 3f, Kind = PortKind.Choice, Choices = ReverbPresetChoices,
            },
            Ramped("amount", "Amount", 0f, 0f, 1f),
            AudioOut("outL", "Out L"), AudioOut("outR", "Out R"),
        },
    };

    /// <summary>
    /// The sidechain adds a second stereo audio input, scL/scR, plus five control inputs: a level
    /// fader, an inverse switch, a key level from 0 to 4, and two choice switches labelled from
    /// KeyFaderChoices and AbsentKeyChoices.
    /// </summary>
    public static readonly ModuleDescriptor SidechainDescriptor = new()
    {
        TypeId = SidechainTypeId,
        Ports = new[]
        {
            AudioIn("inL", "In L"), AudioIn("inR", "In R"),
            AudioIn("scL", "SC In L"), AudioIn("scR", "SC In R"),
            new PortDescriptor
            {
                Id = "fader", Name = "Fader", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 1f, Min = 0f, Max = 1f, Kind = PortKind.Level,
            },
            new PortDescriptor
            {
                Id = "inverse", Name = "Inverse", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = OffOn,
            },
            new PortDescriptor
            {
                Id = "keyLevel", Name = "Key level", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 1f, Min = 0f, Max = 4f, Kind = PortKind.Generic,
            },
            new PortDescriptor
            {
                Id = "keyFader", Name = "Key fader", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = KeyFaderChoices,
            },
            new PortDescriptor
            {
                Id = "absentKey", Name = "Absent key", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = AbsentKeyChoices,
            },
            AudioOut("outL", "Out L"), AudioOut("outR", "Out R"),
        },
    };

    /// <summary>Module type id and display name.</summary>
    public static readonly (string TypeId, string Label)[] CatalogEntries =
    [
        (FilterTypeId, "Filter (LP/HP)"),
        (RateCrushTypeId, "Rate crush"),
        (BitCrushTypeId, "Bit crush"),
        (ClipperTypeId, "Clipper"),
        (EchoTypeId, "Echo"),
        (ReverbTypeId, "Reverb"),
        (SidechainTypeId, "Sidechain"),
    ];

    /// <summary>
    /// Each factory creates a new module and device, so two calls give two independent devices. The
    /// third argument is the device category.
    /// </summary>
    public static ChainDevice CreateFilterDevice() => EffectDevice("Filter", FilterTypeId, "Filter");
    public static ChainDevice CreateRateCrushDevice() => EffectDevice("Rate Crush", RateCrushTypeId, "Distortion");
    public static ChainDevice CreateBitCrushDevice() => EffectDevice("Bit Crush", BitCrushTypeId, "Distortion");
    public static ChainDevice CreateClipperDevice() => EffectDevice("Clipper", ClipperTypeId, "Distortion");
    public static ChainDevice CreateFlangerDevice() => EffectDevice("Flanger", FlangerTypeId, "Flanger");
    public static ChainDevice CreateChorusDevice() => EffectDevice("Chorus", ChorusTypeId, "Chorus");
    public static ChainDevice CreateEchoDevice() => EffectDevice("Echo", EchoTypeId, "Delay");
    public static ChainDevice CreateReverbDevice() => EffectDevice("Reverb", ReverbTypeId, "Reverb");

    /// <summary>
    /// Built by hand rather than through EffectDevice because it needs two extra wires for the
    /// scL/scR input, which the helper does not add.
    /// </summary>
    public static ChainDevice CreateSidechainDevice()
    {
        var module = new ModuleInstance { ModuleTypeId = SidechainTypeId };
        return new ChainDevice
        {
            Name = "Sidechain",
            Kind = ChainDeviceKind.Effect,
            Category = "Dynamics",
            Components = { module },
            Wires =
            {
                new Wire { ToModuleId = module.Id, ToPortId = "inL",     FromPortId = "inL" },
                new Wire { ToModuleId = module.Id, ToPortId = "inR",     FromPortId = "inR" },
                new Wire { ToModuleId = module.Id, ToPortId = "scL",     FromPortId = "scL" },
                new Wire { ToModuleId = module.Id, ToPortId = "scR",     FromPortId = "scR" },
                new Wire { FromModuleId = module.Id, FromPortId = "outL", ToPortId = "outL" },
                new Wire { FromModuleId = module.Id, FromPortId = "outR", ToPortId = "outR" },
            },
        };
    }

    /// <summary>
    /// Four wires leave one end's module id unset and match port ids: inL/inR go into the module
    /// and outL/outR come out of it. Each wire refers to module.Id of the same instance placed in
    /// Components. Category defaults to an empty string.
    /// </summary>
    private static ChainDevice EffectDevice(string name, string typeId, string category = "")
    {
        var module = new ModuleInstance { ModuleTypeId = typeId };
        return new ChainDevice
        {
            Name = name,
            Kind = ChainDeviceKind.Effect,
            Category = category,
            Components = { module },
            Wires =
            {
                new Wire { ToModuleId = module.Id, ToPortId = "inL",  FromPortId = "inL" },
                new Wire { ToModuleId = module.Id, ToPortId = "inR",  FromPortId = "inR" },
                new Wire { FromModuleId = module.Id, FromPortId = "outL", ToPortId = "outL" },
                new Wire { FromModuleId = module.Id, FromPortId = "outR", ToPortId = "outR" },
            },
        };
    }

    /// <summary>
    /// Audio ports span -1 to 1 and set no default.
    /// </summary>
    private static PortDescriptor AudioIn(string id, string name) => new()
    {
        Id = id, Name = name, Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f,
    };

    private static PortDescriptor AudioOut(string id, string name) => new()
    {
        Id = id, Name = name, Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f,
    };

    /// <summary>
    /// A control-rate input with a default, min and max. The kind defaults to Level; the echo tick
    /// ports pass Generic instead.
    /// </summary>
    private static PortDescriptor Ramped(
        string id,
        string name,
        float defaultValue,
        float min,
        float max,
        PortKind kind = PortKind.Level) => new()
        {
            Id = id,
            Name = name,
            Direction = PortDirection.Input,
            Rate = PortRate.Control,
            Default = defaultValue,
            Min = min,
            Max = max,
            Kind = kind,
        };
}
