using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Catalogue of the stock effects. An effect's display name is its key in All, CategoryOf,
/// ControlsOf and the UI blurb, so all four must spell it the same way.
/// </summary>
public static class StockEffects
{
    public static ModuleDefinition BuildFilter() => Build(FilterId, "Filter", "fx.multifilter", FilterControls);

    public static ModuleDefinition BuildReverb() => Build(ReverbId, "Reverb", "fx.reverb2", ReverbControls);

    public static ModuleDefinition BuildDelay() => Build(DelayId, "Delay", "fx.delay", DelayControls);

    public static ModuleDefinition BuildChorus() => Build(ChorusId, "Chorus", "fx.chorus", ChorusControls);

    public static ModuleDefinition BuildCompressor() => Build(CompressorId, "Compressor", "fx.compressor", CompressorControls);

    public static ModuleDefinition BuildSaturator() => Build(SaturatorId, "Saturator", "fx.saturator", SaturatorControls);

    public static ModuleDefinition BuildLimiter() => Build(LimiterId, "Limiter", "fx.limiter", LimiterControls);

    public static ModuleDefinition BuildLegacyLimiter() => Build(LegacyLimiterId, "Legacy Limiter", "fx.legacylimiter", LegacyLimiterControls);

    public static ModuleDefinition BuildStereo() => Build(StereoId, "Stereo", "fx.midside", StereoControls);

    public static ModuleDefinition BuildGain() => Build(GainId, "Gain", "fx.gain", GainControls);

    private static readonly string[] FilterKinds = ["Low pass", "High pass", "Band pass", "Notch"];
    private static readonly string[] FilterSlopes = ["12 dB/oct", "24 dB/oct"];
    private static readonly string[] SaturatorCharacters = ["Tube", "Tape", "Diode"];
    private static readonly string[] OffOn = ["Off", "On"];
    private static readonly string[] LimiterStagings =
        ["Legacy (two taps)", "Output only", "Off"];
    private static readonly string[] LimiterRecoveries = ["Per span", "Per bar"];
    private static readonly string[] LimiterWindows = ["Per span", "Whole bar"];

    /// <summary>
    /// Each call of build or device makes a fresh definition or device, so callers never share one
    /// instance.
    /// </summary>
    public static IReadOnlyList<(string name, Func<ModuleDefinition> build, Func<ChainDevice> device)> All { get; } =
    [
        ("Filter", BuildFilter, () => DeviceFrom(BuildFilter())),
        ("Reverb", BuildReverb, () => DeviceFrom(BuildReverb())),
        ("Delay", BuildDelay, () => DeviceFrom(BuildDelay())),
        ("Chorus", BuildChorus, () => DeviceFrom(BuildChorus())),
        ("Compressor", BuildCompressor, () => DeviceFrom(BuildCompressor())),
        ("Saturator", BuildSaturator, () => DeviceFrom(BuildSaturator())),
        ("Limiter", BuildLimiter, () => DeviceFrom(BuildLimiter())),
        ("Legacy Limiter", BuildLegacyLimiter, () => DeviceFrom(BuildLegacyLimiter())),
        ("Stereo", BuildStereo, () => DeviceFrom(BuildStereo())),
        ("Gain", BuildGain, () => DeviceFrom(BuildGain())),
    ];

    /// <summary>
    /// For a selector, Min..Max is the index range (0..3 for four kinds) and Default is an index. A
    /// dial's Default is in its own units.
    /// </summary>
    public static readonly EffectControl[] FilterControls =
    [
        new("Kind", "kind", 0, 3, 0, FilterKinds),
        new("Cutoff", "cutoff", 20f, 12000f, 1000f),
        new("Resonance", "resonance", 0.5f, 10f, 0.7071f),
        new("Drive", "drive", 0f, 1f, 0f),
        new("Slope", "poles", 0, 1, 0, FilterSlopes),
    ];

    public static readonly EffectControl[] ReverbControls =
    [
        new("Size", "size", 0f, 1f, 0.5f),
        new("Damping", "damping", 0f, 1f, 0.5f),
        new("Mix", "mix", 0f, 1f, 0.3f),
    ];

    public static readonly EffectControl[] DelayControls =
    [
        new("Time", "time", 0.001f, 2f, 0.375f),
        new("Feedback", "feedback", 0f, 0.95f, 0.35f),
        new("Ping-pong", "pingpong", 0, 1, 0, OffOn),
        new("Damping", "damping", 0f, 1f, 0.3f),
        new("Mix", "mix", 0f, 1f, 0.35f),
    ];

    public static readonly EffectControl[] ChorusControls =
    [
        new("Mix", "mix", 0f, 1f, 0.5f),
    ];

    public static readonly EffectControl[] GainControls =
    [
        new("Gain", "gain", 0f, 4f, 1f),
        new("Mute", "mute", 0, 1, 0, OffOn),
    ];

    // Stereo is the chain's mid/side width control.
    public static readonly EffectControl[] StereoControls =
    [
        new("Width", "width", 0f, 2f, 1f),
    ];

    public static readonly EffectControl[] CompressorControls =
    [
        new("Threshold", "threshold", -60f, 0f, -18f),
        new("Ratio", "ratio", 1f, 20f, 4f),
        new("Knee", "knee", 0f, 24f, 0f),
        new("Attack", "attack", 0.0005f, 0.5f, 0.010f),
        new("Release", "release", 0.010f, 2f, 0.15f),
        new("Makeup", "makeup", 0f, 4f, 1f),
    ];

    /// <summary>
    /// The ports "down" and "up" differ from the control names. SetControl and GetControl match on
    /// Name and the wiring uses Port, so either can change without the other. Recovery starts at
    /// index 1, "Per bar".
    /// </summary>
    public static readonly EffectControl[] LegacyLimiterControls =
    [
        new("Staging", "staging", 0, 2, 0, LimiterStagings),
        new("Attack", "down", 0.1f, 8f, 1f),
        new("Release", "up", 0.1f, 8f, 1f),
        new("Ceiling", "ceiling", 0.1f, 1f, 1f),
        new("Recovery", "recovery", 0, 1, 1, LimiterRecoveries),
        new("Window", "window", 0, 1, 0, LimiterWindows),
    ];

    public static readonly EffectControl[] LimiterControls =
    [
        new("Gain", "gain", 0.1f, 8f, 1f),
        new("Ceiling", "ceiling", 0.05f, 1f, 0.97f),
        new("Release", "release", 0.005f, 2f, 0.15f),
        new("Lookahead", "lookahead", 0.1f, 10f, 2f),
    ];

    public static readonly EffectControl[] SaturatorControls =
    [
        new("Drive", "drive", 0f, 1f, 0.3f),
        new("Character", "character", 0, 2, 0, SaturatorCharacters),
        new("Mix", "mix", 0f, 1f, 1f),
    ];

    /// Sets a control by name. `value` is in the control's own units (Min..Max) for dial controls, or the RAW choice
    /// INDEX (e.g. 0/1/2) for selector controls. The control's Name picks the instance: each control has its own
    /// instance, and the value lands in that instance's "value" param.
    public static bool SetControl(ChainDevice module, string controlName, float value)
    {
        if (module is null) return false;
        // An unknown effect name yields no controls, so the lookup finds nothing and the call
        // returns false.
        var controls = ControlsOf(module.Name);
        var control = controls.FirstOrDefault(c => string.Equals(c.Name, controlName, StringComparison.Ordinal));
        var instance = module.Components.FirstOrDefault(c => string.Equals(c.Name, controlName, StringComparison.Ordinal));
        // Matching is ordinal and case-sensitive. The first control and the first component with
        // that name win.
        if (control is null || instance is null) return false;
        // A selector stores the raw index; a dial stores the 0..1 fraction. Both land in the one "value" param.
        instance.Params["value"] = control.Choices is not null
            ? value
            : (control.Max > control.Min ? (value - control.Min) / (control.Max - control.Min) : 0f);
        // Dial example: Cutoff 6010 over 20..12000 stores (6010 - 20) / 11980 = 0.5. When Min
        // equals Max, 0 is stored so there is no division by zero.
        return true;
    }

    /// Reads the control's value in the control's own units for a dial, or the RAW choice INDEX for a selector (the
    /// same scales SetControl accepts, so a set/get round-trips either kind). Falls back to the control's default
    /// when absent.
    public static float GetControl(ChainDevice module, string controlName)
    {
        // A null module or an unknown control name yields 0, not a default.
        var control = module is null ? null : ControlsOf(module.Name).FirstOrDefault(c =>
            string.Equals(c.Name, controlName, StringComparison.Ordinal));
        if (control is null) return 0f;
        var instance = module.Components.FirstOrDefault(c =>
            string.Equals(c.Name, controlName, StringComparison.Ordinal));
        // The default applies only when the control is known but its instance or its "value" param
        // is absent.
        if (instance is null || !instance.Params.TryGetValue("value", out var v)) return control.Default;
        // Inverse of SetControl: Cutoff stored at 0.5 reads back as 20 + 0.5 * 11980 = 6010.
        return control.Choices is not null ? v : control.Min + v * (control.Max - control.Min);
    }

    /// Which category an effect belongs to. The effect catalog comes from
    /// [`All`], but the category vocabulary is fixed here, so a view can ask one question (`CategoryOf(name)`) instead of
    /// keeping its own else-chain in step with the stock set. Returns "" for a name no stock builder knows.
    public static string CategoryOf(string effectName) => effectName switch
    {
        "Filter" => "Filter",
        "Reverb" => "Reverb",
        "Delay" => "Delay",
        "Chorus" => "Chorus",
        "Compressor" => "Compressor",
        "Saturator" => "Saturation",
        "Limiter" => "Dynamics",
        "Legacy Limiter" => "Dynamics",
        "Stereo" => "Utility",
        "Gain" => "Utility",
        _ => "",
    };

    /// The controls of a stock effect, by name, so a view can draw its knobs without naming each builder.
    public static IReadOnlyList<EffectControl> ControlsOf(string effectName) => effectName switch
    {
        "Filter" => FilterControls,
        "Reverb" => ReverbControls,
        "Delay" => DelayControls,
        "Chorus" => ChorusControls,
        "Compressor" => CompressorControls,
        "Saturator" => SaturatorControls,
        "Limiter" => LimiterControls,
        "Legacy Limiter" => LegacyLimiterControls,
        "Stereo" => StereoControls,
        "Gain" => GainControls,
        _ => [],
    };

    /// A chain device made from a stock definition, remembering which definition it came from.
    public static ChainDevice DeviceFrom(ModuleDefinition definition)
    {
        // The source id and kind are set after the registry conversion so that they describe this
        // device.
        var device = ModuleRegistry.DeviceFromDefinition(definition);
        device.SourceDefinitionId = definition.Id;
        device.Kind = ChainDeviceKind.Effect;
        return device;
    }

    // One control instance per control (a dial or a selector) in a column, the effect's core beside them, the core
    // wired to the device's stereo in and out, and each control wired into its core port.
    private static ModuleDefinition Build(Guid id, string name, string typeId, EffectControl[] controls)
    {
        // The category comes from CategoryOf(name), so a name outside that switch gets "".
        var definition = new ModuleDefinition { Id = id, Name = name, Category = CategoryOf(name) };
        var instances = new ModuleInstance[controls.Length];
        // Control instances are created in control order. EditorY steps by 70, so the fourth
        // control sits at 20 + 3 * 70 = 230.
        for (int i = 0; i < controls.Length; i++)
        {
            var control = controls[i];
            var instance = new ModuleInstance
            {
                ModuleTypeId = control.Choices is not null ? "ctl.selector" : "ctl.dial",
                Name = control.Name,
                EditorX = 20f,
                EditorY = 20f + i * 70f,
            };
            // Same normalisation as SetControl. Compressor Threshold -18 over -60..0 starts at
            // (-18 + 60) / 60 = 0.7.
            instance.Params["value"] = control.Choices is not null
                ? control.Default
                : (control.Max > control.Min ? (control.Default - control.Min) / (control.Max - control.Min) : 0f);
            // Only selectors carry "count", which equals the number of choices.
            if (control.Choices is not null)
                instance.Params["count"] = control.Choices.Length;
            instances[i] = instance;
            definition.Components.Add(instance);
        }

        // The core is added after every control, so the controls keep their array positions among
        // the components.
        var core = new ModuleInstance { ModuleTypeId = typeId, Name = name + " core", EditorX = 320f, EditorY = 20f };
        definition.Components.Add(core);
        // A null module id names the device's own boundary port.
        definition.Wires.Add(Wire(null, "inL", core.Id, "inL"));
        definition.Wires.Add(Wire(null, "inR", core.Id, "inR"));
        definition.Wires.Add(Wire(core.Id, "outL", null, "outL"));
        definition.Wires.Add(Wire(core.Id, "outR", null, "outR"));

        // A selector passes its index straight through; a dial's 0..1 is scaled onto the control's range.
        for (int i = 0; i < controls.Length; i++)
        {
            var control = controls[i];
            // Only dial wires carry a scale. The core sees the dial's 0..1 mapped onto Min..Max,
            // so 0.7 on Threshold arrives as -18. Selector indices arrive unchanged.
            definition.Wires.Add(control.Choices is not null
                ? Wire(instances[i].Id, "out", core.Id, control.Port)
                : Wire(instances[i].Id, "out", core.Id, control.Port, control.Min, control.Max));
        }

        return definition;
    }

    private static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort,
        float? scaleMin = null, float? scaleMax = null) => new Wire
        {
            FromModuleId = from, FromPortId = fromPort, ToModuleId = to, ToPortId = toPort,
            ScaleMin = scaleMin, ScaleMax = scaleMax,
        };

    /// <summary>
    /// Devices record these ids in SourceDefinitionId, so each must stay fixed and distinct.
    /// </summary>
    internal static readonly Guid FilterId     = Guid.Parse("5f0c0000-1000-4000-8000-000000000001");
    internal static readonly Guid ReverbId     = Guid.Parse("5f0c0000-1000-4000-8000-000000000002");
    internal static readonly Guid DelayId      = Guid.Parse("5f0c0000-1000-4000-8000-000000000003");
    internal static readonly Guid ChorusId     = Guid.Parse("5f0c0000-1000-4000-8000-000000000004");
    internal static readonly Guid CompressorId = Guid.Parse("5f0c0000-1000-4000-8000-000000000005");
    private static readonly Guid SaturatorId   = Guid.Parse("5f0c0000-1000-4000-8000-000000000006");
    private static readonly Guid LegacyLimiterId = Guid.Parse("5f0c0000-1000-4000-8000-000000000007");
    internal static readonly Guid StereoId     = Guid.Parse("5f0c0000-1000-4000-8000-000000000008");
    internal static readonly Guid GainId       = Guid.Parse("5f0c0000-1000-4000-8000-000000000009");
    internal static readonly Guid LimiterId    = Guid.Parse("5f0c0000-1000-4000-8000-00000000000a");
}
