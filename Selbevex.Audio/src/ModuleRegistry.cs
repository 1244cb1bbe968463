/*
 * Holds one static table from type id to a descriptor and an optional node factory, filled once by
 * Build. Find and CreateNode ask the external host first, then this table. A user. type resolves
 * through the song's definitions, with a descriptor read off the definition's outer wires. The
 * remaining methods copy a graph into a new device with fresh component ids, wrap a device and a
 * definition around each other's lists, and build the stock synth and wave channels with their
 * default wiring.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The module types the engine knows: each type id's <see cref="ModuleDescriptor"/> and the node
/// that runs it. Also the conversions between definitions and devices, and the stock channels.
/// A <c>user.&lt;guid&gt;</c> type names a song definition (or, inside a device, a sub-device).
/// </summary>
public static class ModuleRegistry
{
    public const string UserPrefix = "user.";

    /// <summary>
    /// Built once when the class is first used. An entry whose factory is null has a descriptor,
    /// but CreateNode returns null for it without a reason.
    /// </summary>
    private static readonly Dictionary<string, (ModuleDescriptor Descriptor, Func<ModuleInstance, GraphContext, GraphNode>? Create)> Types = Build();

    private static Dictionary<string, (ModuleDescriptor, Func<ModuleInstance, GraphContext, GraphNode>?)> Build()
    {
        var types = new Dictionary<string, (ModuleDescriptor, Func<ModuleInstance, GraphContext, GraphNode>?)>(StringComparer.Ordinal);
        // Assignment, not Add, so a later registration of the same type id replaces an earlier
        // one. Order therefore matters: compressor, chorus, flanger and plate are first registered
        // without a factory, then replaced in the region below with ModuleNodes factories.
        void Add(ModuleDescriptor d, Func<ModuleInstance, GraphContext, GraphNode>? create = null) => types[d.TypeId] = (d, create);
        // Wraps a stateless render delegate in a GraphNodes.Pure node bound to the descriptor; the
        // delegate reads and writes ports by id through that node.
        void Pure(ModuleDescriptor d, Action<GraphNodes.Pure, GraphContext, int> render) =>
            types[d.TypeId] = (d, (i, _) => new GraphNodes.Pure(i, d, render));

        Add(GraphPrimitives.WaveGenDescriptor, static (i, c) => new GraphNodes.WaveGen(i, c.SampleRate));
        Add(GraphPrimitives.AdsrDescriptor, static (i, c) => new GraphNodes.Adsr(i, c.SampleRate));
        Add(GraphPrimitives.GlideDescriptor, static (i, _) => new GraphNodes.Glide(i));
        Add(GraphPrimitives.BufferDescriptor, static (i, c) => new GraphNodes.Buffer(i, c.SampleRate));
        Add(GraphPrimitives.SelectorDescriptor, static (i, _) => new GraphNodes.Selector(i));
        // Descriptor only: no node factory, so CreateNode yields null for this type.
        Add(GraphPrimitives.TfxGateDescriptor);
        Pure(GraphPrimitives.MultiplierDescriptor, static (p, _, n) =>
        {
            float[] a = p.Buffer("a"), b = p.Buffer("b"), o = p.Buffer("out");
            // Sample-by-sample product of the two input buffers over the n frames.
            for (var k = 0; k < n; k++) o[k] = a[k] * b[k];
        });
        Pure(GraphPrimitives.ConstantDescriptor, static (p, _, _) => p.Write("out", p.Value("value")));
        Pure(GraphPrimitives.Select3Descriptor, static (p, _, n) =>
            Array.Copy(p.Buffer("in" + (int)Math.Clamp(MathF.Round(p.Value("index")), 0, 2)), p.Buffer("out"), n));
        Pure(GraphPrimitives.QuantizeDescriptor, static (p, _, _) =>
        {
            // Fewer than two steps passes the input through, clamped to 0..1. With 5 steps, 0.3
            // becomes Round(1.2) / 4 = 0.25.
            var steps = (int)MathF.Round(p.Value("steps"));
            var x = Math.Clamp(p.Value("in"), 0f, 1f);
            p.Write("out", steps >= 2 ? MathF.Round(x * (steps - 1)) / (steps - 1) : x);
        });
        Pure(GraphPrimitives.EqualPowerDescriptor, static (p, _, _) =>
        {
            // Input 0..1 maps to 0..π/2. At 0.5 both outputs are about 0.707, and their squares
            // always sum to 1.
            var angle = Math.Clamp(p.Value("in"), 0f, 1f) * MathF.PI / 2f;
            p.Write("outA", MathF.Cos(angle));
            p.Write("outB", MathF.Sin(angle));
        });
        Pure(GraphPrimitives.HarmonicDescriptor, static (p, _, _) => p.Write("out", GraphPrimitives.PartialPitch(p.Value("pitch"), p.Value("harmonic"))));
        Pure(GraphPrimitives.TaperDescriptor, static (p, _, _) =>
            p.Write("out", GraphPrimitives.Taper(p.Value("in"), p.Value("min"), p.Value("max"), p.Value("curve"))));
        // Any value of 0.5 or more is on.
        Pure(GraphPrimitives.ToggleDescriptor, static (p, _, _) => p.Write("out", p.Value("value") >= 0.5f ? 1f : 0f));
        // Dial, slider and macro share the same pass-through from value to out.
        foreach (var control in new[] { GraphPrimitives.DialDescriptor, GraphPrimitives.SliderDescriptor, GraphPrimitives.MacroDescriptor })
            Pure(control, static (p, _, _) => p.Write("out", p.Value("value")));
        Pure(GraphPrimitives.XyDescriptor, static (p, _, _) =>
        {
            p.Write("outX", p.Value("x"));
            p.Write("outY", p.Value("y"));
        });
        Pure(BeatsModule.Descriptor, static (p, ctx, _) =>
        {
            // Beats become frames at the context's tempo, then seconds at its sample rate. For
            // example, 2 beats at 22050 frames per beat are 44100 samples, or 1 second at 44100
            // Hz.
            var frames = p.Value("beats") * ctx.FramesPerBeat;
            p.Write("samples", (float)frames);
            p.Write("seconds", (float)(frames / ctx.SampleRate));
        });
        Pure(ModuleChain.Descriptor, static (p, _, n) =>
        {
            Array.Copy(p.InLeft, p.OutLeft, n);
            Array.Copy(p.InRight, p.OutRight, n);
        });
        // Send and target are both run by RouteNode, each with its own descriptor.
        Add(RouteModules.SendDescriptor, static (i, _) => new RouteNode(i, RouteModules.SendDescriptor));
        Add(RouteModules.TargetDescriptor, static (i, _) => new RouteNode(i, RouteModules.TargetDescriptor));
        Add(BasicSynth.Descriptor, static (i, c) => new GraphNodes.Basic(i, c));
        // Align and peek share the Align node, told apart by the descriptor passed in.
        Add(LookaheadModules.AlignDescriptor, static (i, _) => new GraphNodes.Align(i, LookaheadModules.AlignDescriptor));
        Add(LookaheadModules.PeekDescriptor, static (i, _) => new GraphNodes.Align(i, LookaheadModules.PeekDescriptor));

        Add(SynthEffectModules.MultiFilterDescriptor, static (i, c) => new GraphNodes.MultiFilter(i, c.SampleRate));
        Add(SynthEffectModules.PhaserDescriptor, static (i, c) => new GraphNodes.Phaser(i, c.SampleRate));
        // Registered here without a factory; the region below replaces these four entries with
        // ModuleNodes factories.
        Add(SynthEffectModules.CompressorDescriptor);
        Add(SynthEffectModules.ChorusDescriptor);
        Add(SynthEffectModules.FlangerDescriptor);
        Add(SynthEffectModules.FormantDescriptor, static (i, c) => new GraphNodes.Formant(i, c.SampleRate));
        Add(GateModule.Descriptor, static (i, c) => new GraphNodes.Gate(i, c.SampleRate));
        Add(Gate2Module.Descriptor, static (i, c) => new GraphNodes.Gate2(i, c.SampleRate));
        Add(LimiterModule.Descriptor, static (i, c) => new GraphNodes.Limiter(i, c.SampleRate));
        Add(Limiter2Module.Descriptor, static (i, c) => new GraphNodes.Limiter2(i, c.SampleRate));
        Add(Gain2Module.Descriptor, static (i, c) => new GraphNodes.Gain2(i, c.SampleRate));
        Add(HaasModule.Descriptor, static (i, c) => new GraphNodes.Haas(i, c.SampleRate));
        Add(FrequencyShifterModule.Descriptor, static (i, c) => new GraphNodes.FrequencyShifter(i, c.SampleRate));
        Add(LoudnessModule.Descriptor, static (i, c) => new GraphNodes.Loudness(i, c.SampleRate));
        Add(Flanger2Module.Descriptor, static (i, c) => new GraphNodes.Flanger2(i, c.SampleRate));
        Add(Phaser2Module.Descriptor, static (i, c) => new GraphNodes.Phaser2(i, c.SampleRate));
        Add(PitchShift2Module.Descriptor, static (i, c) => new GraphNodes.PitchShift2(i, c.SampleRate));
        Add(ResonatorModule.Descriptor, static (i, c) => new GraphNodes.Resonator(i, c.SampleRate));
        Add(ReverserModule.Descriptor, static (i, c) => new GraphNodes.Reverser(i, c.SampleRate));
        Add(RingMod2Module.Descriptor, static (i, c) => new GraphNodes.RingMod2(i, c.SampleRate));
        Add(Reverb2Module.Descriptor, static (i, c) => new GraphNodes.Reverb2(i, c.SampleRate));
        Add(PlateModule.Descriptor);
        Pure(LegacyGainModule.Descriptor, static (p, _, n) =>
        {
            // Mute at 0.5 or more zeroes the gain; otherwise the gain is applied to both channels.
            var gain = p.Value("mute") >= 0.5f ? 0f : p.Value("gain");
            for (var k = 0; k < n; k++)
            {
                p.OutLeft[k] = p.InLeft[k] * gain;
                p.OutRight[k] = p.InRight[k] * gain;
            }
        });
        // These lambdas are not static because each captures its own loop's descriptor, which
        // foreach gives a fresh variable per pass.
        foreach (var legacy in new[] { LegacyEffectModules.FilterDescriptor, LegacyEffectModules.BitCrushDescriptor,
                     LegacyEffectModules.ClipperDescriptor, LegacyEffectModules.RateCrushDescriptor, LegacyEffectModules.EchoDescriptor })
            types[legacy.TypeId] = (legacy, (i, c) => new GraphNodes.Legacy(i, legacy, c));
        Add(SaturatorModule.Descriptor, static (i, c) => new GraphNodes.Saturator(i, c.SampleRate));
        Add(DelayModule.Descriptor, static (i, c) => new GraphNodes.Delay(i, c.SampleRate));
        Add(CombModule.Descriptor, static (i, c) => new GraphNodes.Comb(i, c.SampleRate));
        Add(EnsembleModule.Descriptor, static (i, c) => new GraphNodes.Ensemble(i, c.SampleRate));
        Add(CrossoverModule.Descriptor, static (i, c) => new GraphNodes.Crossover(i, CrossoverModule.Descriptor, c.SampleRate));
        Add(CrossoverModule.AllpassDescriptor, static (i, c) => new GraphNodes.Crossover(i, CrossoverModule.AllpassDescriptor, c.SampleRate));
        Pure(RingModModule.Descriptor, static (p, _, n) =>
        {
            var carrier = p.Buffer("carrierIn");
            for (var k = 0; k < n; k++)
            {
                p.OutLeft[k] = p.InLeft[k] * carrier[k];
                p.OutRight[k] = p.InRight[k] * carrier[k];
            }
        });
        Pure(MidSideModule.Descriptor, static (p, _, n) =>
        {
            var width = p.Value("width");
            for (var k = 0; k < n; k++)
            {
                // At width 0 both outputs are the mono mid; at width 1, L and R come back
                // unchanged; above 1 the sides are widened.
                float mid = (p.InLeft[k] + p.InRight[k]) * 0.5f, side = (p.InLeft[k] - p.InRight[k]) * 0.5f * width;
                p.OutLeft[k] = mid + side;
                p.OutRight[k] = mid - side;
            }
        });
        Pure(SoloBankModule.Descriptor, static (p, _, n) =>
        {
            // If any strip is soloed, only soloed strips pass and mutes are ignored. With no solo,
            // every unmuted strip passes. Strips that do not pass write zeros.
            var solo = false;
            for (var s = 0; s < SoloBankModule.Strips; s++) solo |= p.Value(SoloBankModule.SoloPort(s)) >= 0.5f;
            for (var s = 0; s < SoloBankModule.Strips; s++)
            {
                var pass = solo ? p.Value(SoloBankModule.SoloPort(s)) >= 0.5f : p.Value(SoloBankModule.MutePort(s)) < 0.5f;
                float[] inL = p.Buffer(SoloBankModule.InLeftPort(s)), inR = p.Buffer(SoloBankModule.InRightPort(s));
                float[] outL = p.Buffer(SoloBankModule.OutLeftPort(s)), outR = p.Buffer(SoloBankModule.OutRightPort(s));
                for (var k = 0; k < n; k++)
                {
                    outL[k] = pass ? inL[k] : 0f;
                    outR[k] = pass ? inR[k] : 0f;
                }
            }
        });
        Add(ModulationModules.LfoDescriptor, static (i, c) => new GraphNodes.Lfo(i, c));
        Add(ModulationModules.FollowerDescriptor, static (i, c) => new GraphNodes.Follower(i, c.SampleRate));
        Add(ModulationModules.DriftDescriptor, static (i, c) => new GraphNodes.Drift(i, c));
        // The source is scaled by the depth, so a negative depth inverts it.
        Pure(ModulationModules.AmountDescriptor, static (p, _, _) => p.Write("out", p.Value("source") * p.Value("depth")));
        // Zone weight is the product of the key-range and velocity-range weights, so it is zero
        // when either is outside its range.
        Pure(ZoneModule.Descriptor, static (p, _, _) => p.Write("out",
            ZoneModule.Weight(p.Value("pitch"), p.Value("loKey"), p.Value("hiKey"), p.Value("keyFade"))
            * ZoneModule.Weight(p.Value("velocity"), p.Value("loVel"), p.Value("hiVel"), p.Value("velFade"))));
        // Content services may be null; the handle is computed from the component itself.
        Pure(ContentItemModule.Descriptor, static (p, ctx, _) => p.Write("out", ContentItemModule.Handle(p.Instance!, ctx.Services?.Content)));
        Add(PadModule.Descriptor, static (i, c) => new GraphNodes.Pad(i, c));
        Add(SoundFontModule.Descriptor, static (i, c) => new SoundFontNode(i, c));
        // Descriptor only: no node is made for these types.
        foreach (var nrt in NrtModules.Descriptors) Add(nrt);
        Add(LegacyEffectModules.ReverbDescriptor, static (i, c) => new LegacyReverbNode(i, c));
        Add(LegacyEffectModules.SidechainDescriptor, static (i, c) => new LegacySidechainNode(i, c));

        #region Instrument and effect module types
        // The generators and effects the shipped instruments and effects use, run by ModuleNodes.
        Add(WavetableModules.WavetableDescriptor, static (i, c) => new ModuleNodes.Wavetable(i, c));
        // From here on, entries override earlier ones with the same id, so these factories are the
        // ones CreateNode uses.
        Add(WavetableModules.NoiseDescriptor, static (i, c) => new ModuleNodes.Noise(i, c));
        Add(StringModule.Descriptor, static (i, c) => new ModuleNodes.StringVoice(i, c));
        Add(WaveBankPlayerModule.Descriptor, static (i, c) => new ModuleNodes.WaveBankPlayer(i, c));
        Add(Eq3Module.Descriptor, static (i, c) => new ModuleNodes.Eq3(i, c.SampleRate));
        Add(DiodeLadderModule.Descriptor, static (i, c) => new ModuleNodes.DiodeLadder(i, c.SampleRate));
        Add(PitchShiftModule.Descriptor, static (i, c) => new ModuleNodes.PitchShift(i, c.SampleRate));
        Add(SynthEffectModules.CompressorDescriptor, static (i, c) => new ModuleNodes.Compressor(i, c.SampleRate));
        Add(SynthEffectModules.ChorusDescriptor, static (i, c) => new ModuleNodes.Chorus(i, c.SampleRate));
        Add(SynthEffectModules.FlangerDescriptor, static (i, c) => new ModuleNodes.Flanger(i, c.SampleRate));
        Add(PlateModule.Descriptor, static (i, c) => new ModuleNodes.Plate(i, c.SampleRate));
        // The renderer limits with the legacy limiter's settings; in a graph its core passes through.
        Pure(LegacyLimiterModule.Descriptor, static (p, _, n) =>
        {
            Array.Copy(p.InLeft, p.OutLeft, n);
            Array.Copy(p.InRight, p.OutRight, n);
        });
        #endregion

        // The table's keys compare ordinally, so type ids are case-sensitive here.
        return types;
    }

    /// <summary>The descriptor of a stock type or of one the external host owns, or null.</summary>
    public static ModuleDescriptor? Find(string typeId) => ExternalModules.Owns(typeId) ? ExternalModules.Host.Describe(typeId)
        : Types.TryGetValue(typeId, out var entry) ? entry.Descriptor : null;

    /// <summary>
    /// A component's descriptor: its stock type's, or for a <c>user.</c> type one read off the
    /// definition's outer wires and custom ports.
    /// </summary>
    public static ModuleDescriptor? Find(ModuleInstance instance, IReadOnlyList<ModuleDefinition>? definitions = null)
    {
        // Non-user types go to the string lookup. A user type gets a new descriptor on every call,
        // holding ports only. It is null when the definition list is missing or has no matching
        // id.
        if (!IsUserType(instance.ModuleTypeId)) return Find(instance.ModuleTypeId);
        return FindDefinition(instance.ModuleTypeId, definitions) is { } definition
            ? new ModuleDescriptor { TypeId = instance.ModuleTypeId, Ports = OuterPorts(definition).ToArray() }
            : null;
    }

    private static IEnumerable<PortDescriptor> OuterPorts(ModuleDefinition definition)
    {
        // Keyed by port id and direction, so one id may appear once as an input and once as an
        // output, while repeats across wires collapse. Ports come out in the order their first
        // wire appears.
        var seen = new HashSet<(string, bool)>();
        foreach (var wire in definition.Wires)
        {
            // A wire with no source module starts at the definition's outer boundary, so its port
            // is an input of the whole definition; a wire with no target module marks an output.
            if (wire.FromModuleId is null && seen.Add((wire.FromPortId, true)))
                yield return OuterPort(definition, wire.FromPortId, PortDirection.Input);
            if (wire.ToModuleId is null && seen.Add((wire.ToPortId, false)))
                yield return OuterPort(definition, wire.ToPortId, PortDirection.Output);
        }
    }

    private static PortDescriptor OuterPort(ModuleDefinition definition, string id, PortDirection direction)
    {
        // A custom port id that parses and is found supplies the name and the audio flag.
        // Otherwise, the stock audio pair names decide the rate. Audio ports range -1..1, others
        // 0..1, and the note pitch port's maximum is 127.
        var custom = ChainMath.TryParseCustomPortId(id, out var portId) ? definition.CustomPorts.Find(p => p.Id == portId) : null;
        var audio = custom?.IsAudio ?? id is "inL" or "inR" or "outL" or "outR" or "keyL" or "keyR";
        return new PortDescriptor
        {
            Id = id, Name = custom?.Name ?? id, Direction = direction,
            Rate = audio ? PortRate.Audio : PortRate.Control, Min = audio ? -1f : 0f, Max = id == ChainMath.NotesPitchPort ? 127f : 1f,
        };
    }

    /// <summary>
    /// Ordinal, so the prefix must be lower case. The placeholder test below ignores case.
    /// </summary>
    public static bool IsUserType(string typeId) => typeId.StartsWith(UserPrefix, StringComparison.Ordinal);

    /// <summary>The song definition a <c>user.&lt;guid&gt;</c> type names, or null.</summary>
    public static ModuleDefinition? FindDefinition(string typeId, IReadOnlyList<ModuleDefinition>? definitions)
    {
        // The text after the prefix must parse as a Guid. The list is scanned in order and the
        // first definition with that id is returned.
        if (definitions is null || !IsUserType(typeId) || !Guid.TryParse(typeId.AsSpan(UserPrefix.Length), out var id)) return null;
        foreach (var definition in definitions)
            if (definition.Id == id) return definition;
        return null;
    }

    /// <summary>A component standing in for the sub-device of the same id: its type names itself.</summary>
    public static bool IsDevicePlaceholder(ModuleInstance component) =>
        string.Equals(component.ModuleTypeId, UserPrefix + component.Id, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the definition takes audio in (an effect): it reads inL/inR or has an audio input port.</summary>
    public static bool UsesAudioInputBank(ModuleDefinition definition) =>
        definition.Wires.Exists(w => w.FromModuleId is null && w.FromPortId is ChainMath.BusInLeftPort or ChainMath.BusInRightPort)
        || definition.CustomPorts.Exists(p => p.IsInput && p.IsAudio);

    /// <summary>
    /// A new device built from a definition: its graph copied with fresh component ids (wires,
    /// lane members and sub-devices follow), an effect when it takes audio in, else an instrument.
    /// </summary>
    public static ChainDevice DeviceFromDefinition(ModuleDefinition definition)
    {
        // The kind is Audio when the definition reads the bus inputs or declares an audio input,
        // otherwise Midi.
        ArgumentNullException.ThrowIfNull(definition);
        var device = new ChainDevice
        {
            Name = definition.Name,
            Kind = UsesAudioInputBank(definition) ? ChainDeviceKind.Audio : ChainDeviceKind.Midi,
            MaxVoices = definition.MaxVoices,
            PatternEditor = definition.PatternEditor,
            Category = definition.Category,
            Description = definition.Description ?? "",
            ChannelArtAssetId = definition.ChannelArtAssetId,
        };
        // The graph is copied rather than shared, so later edits to the device leave the
        // definition untouched.
        CopyGraph(definition.Components, definition.Wires, definition.SubDevices, definition.CustomPorts, device);
        return device;
    }

    /// <summary>
    /// Copies a device recursively through CopyGraph, used for lane members and sub-devices at
    /// every depth.
    /// </summary>
    private static ChainDevice CopyDevice(ChainDevice source)
    {
        var copy = new ChainDevice
        {
            Name = source.Name, Kind = source.Kind, Mix = source.Mix, MaxVoices = source.MaxVoices,
            SourceDefinitionId = source.SourceDefinitionId, PatternEditor = source.PatternEditor,
            Category = source.Category, Description = source.Description, PresetId = source.PresetId,
        };
        CopyGraph(source.Components, source.Wires, source.SubDevices, source.CustomPorts, copy);
        return copy;
    }

    private static void CopyGraph(List<ModuleInstance> components, List<Wire> wires, List<ChainDevice> subDevices,
        List<CustomPort> ports, ChainDevice into)
    {
        // Maps each original component id to its clone's id, so sub-devices and wires can follow
        // the new ids.
        var remap = new Dictionary<Guid, Guid>();
        foreach (var component in components)
        {
            var clone = component.CopyShell(false);
            // A placeholder's type names its own id, so the clone's type is rewritten to name the
            // clone's id and still pairs with its sub-device.
            if (IsDevicePlaceholder(component)) clone.ModuleTypeId = UserPrefix + clone.Id;
            // Lane members are deep-copied recursively rather than shared.
            foreach (var member in component.Chain) clone.Chain.Add(CopyDevice(member));
            remap[component.Id] = clone.Id;
            into.Components.Add(clone);
        }
        foreach (var sub in subDevices)
        {
            // Sub-devices are copied, and a sub-device whose id matched a placeholder is given
            // that placeholder's new id.
            var clone = CopyDevice(sub);
            // A sub-device a placeholder stands for keeps the placeholder's new id.
            if (remap.TryGetValue(sub.Id, out var id)) clone.Id = id;
            into.SubDevices.Add(clone);
        }
        // Custom ports are copied as new objects, so the new device and its source never share
        // port instances.
        foreach (var port in ports)
            into.CustomPorts.Add(new CustomPort { Id = port.Id, Name = port.Name, IsInput = port.IsInput, IsAudio = port.IsAudio });
        // Wire ends are remapped to the new ids. A null end, the outer boundary, or an id outside
        // the component list is kept as is. The wire's own Id is not carried over.
        foreach (var wire in wires)
            into.Wires.Add(new Wire
            {
                FromModuleId = wire.FromModuleId is { } from && remap.TryGetValue(from, out var f) ? f : wire.FromModuleId,
                FromPortId = wire.FromPortId,
                ToModuleId = wire.ToModuleId is { } to && remap.TryGetValue(to, out var t) ? t : wire.ToModuleId,
                ToPortId = wire.ToPortId,
                ScaleMin = wire.ScaleMin,
                ScaleMax = wire.ScaleMax,
            });
    }

    /// <summary>A definition over a device's own graph: the lists are the device's, not copies.</summary>
    public static ModuleDefinition WrapDevice(ChainDevice device) => new()
    {
        Id = device.SourceDefinitionId ?? device.Id,
        Name = device.Name,
        Components = device.Components,
        Wires = device.Wires,
        SubDevices = device.SubDevices,
        CustomPorts = device.CustomPorts,
        MaxVoices = device.MaxVoices,
        PatternEditor = device.PatternEditor,
        Category = device.Category,
        Description = device.Description,
        ChannelArtAssetId = device.ChannelArtAssetId,
    };

    /// <summary>A device over a definition's own graph, for the engine to build.</summary>
    internal static ChainDevice AsDevice(ModuleDefinition definition) => new()
    {
        Id = definition.Id,
        Name = definition.Name,
        Components = definition.Components,
        Wires = definition.Wires,
        SubDevices = definition.SubDevices,
        CustomPorts = definition.CustomPorts,
        MaxVoices = definition.MaxVoices,
    };

    /// <summary>
    /// The node that runs a stock component or one the external host owns, or null when its type has
    /// none; <paramref name="reason"/> says why when no one knows the type or its host cannot make it.
    /// </summary>
    internal static GraphNode? CreateNode(ModuleInstance component, GraphContext ctx, out string? reason)
    {
        // Returns a node, or null with a reason, or null without one when a stock type has no
        // factory.
        var type = component.ModuleTypeId;
        reason = null;
        // External ownership is checked first, so the host decides for any type it owns, even one
        // also in the stock table.
        if (ExternalModules.Owns(type))
        {
            var host = ExternalModules.Host;
            var descriptor = host.Describe(type);
            // The host's own failure reason wins. Failing that, a missing descriptor becomes the
            // reason, and only a null reason lets the host create the node.
            reason = host.FailureReason(type, component.Id) ?? (descriptor is null ? $"{type} is not a module its host knows" : null);
            return reason is null
                ? new ExternalNode(component, descriptor!, host.Create(type, component.Id, component, ctx.SampleRate, ChannelModuleGraph.TickFrames, null))
                : null;
        }
        // A known type with a null factory, such as the gate or the NRT types, returns null and
        // leaves reason null.
        if (Types.TryGetValue(type, out var entry)) return entry.Create?.Invoke(component, ctx);
        // Only types neither the host nor the table knows get this reason.
        reason = $"{type} is not a module type the engine knows";
        return null;
    }

    /// <summary>
    /// A channel playing one <c>synth.basic</c> voice per note (eight at most), its notes and
    /// output wired in the default flow.
    /// </summary>
    public static Channel CreateSynthChannel(string name)
    {
        // A new ModuleInstance; its id is what the wires below refer to.
        var synth = new ModuleInstance { ModuleTypeId = BasicSynth.TypeId, Name = "Synth" };
        var device = new ChainDevice { Name = name, Kind = ChainDeviceKind.Instrument, MaxVoices = 8, Components = { synth } };
        // Each note port is wired from the device's outer boundary (no source module) to the synth
        // port of the same name.
        foreach (var port in new[] { ChainMath.NotesPitchPort, ChainMath.NotesGatePort, ChainMath.NotesTriggerPort })
            device.Wires.Add(new Wire { FromPortId = port, ToModuleId = synth.Id, ToPortId = port });
        AddOutputs(device, synth.Id);
        return NewChannel(name, device);
    }

    /// <summary>
    /// A channel whose instrument is the wave-bank player: the note picks the bank slot. With
    /// <paramref name="synthFrequencyChain"/> a pitch shifter follows it at the player's rate, so
    /// a slot played faster or slower keeps its pitch.
    /// </summary>
    public static Channel CreateWaveChannel(string name, bool synthFrequencyChain = true)
    {
        // The wave-bank player's type id, run by ModuleNodes.WaveBankPlayer.
        var player = new ModuleInstance { ModuleTypeId = "gen.wavebank", Name = "Sample" };
        var device = new ChainDevice { Name = name, Kind = ChainDeviceKind.Instrument, MaxVoices = 8, Components = { player } };
        // Note pitch feeds the sample port, so the note number picks the bank slot, rounded to an
        // int by the player.
        device.Wires.Add(new Wire { FromPortId = ChainMath.NotesPitchPort, ToModuleId = player.Id, ToPortId = "sample" });
        device.Wires.Add(new Wire { FromPortId = ChainMath.NotesGatePort, ToModuleId = player.Id, ToPortId = ChainMath.NotesGatePort });
        device.Wires.Add(new Wire { FromPortId = ChainMath.NotesTriggerPort, ToModuleId = player.Id, ToPortId = ChainMath.NotesTriggerPort });
        var last = player.Id;
        if (synthFrequencyChain)
        {
            // The on parameter is set to 1, since the pitch-shift node copies input straight
            // through when off.
            var shifter = new ModuleInstance { ModuleTypeId = "fx.pitchshift", Name = "Frequency", Params = { ["on"] = 1f } };
            device.Components.Add(shifter);
            // The player's published rate drives the shifter, which converts it to semitones.
            device.Wires.Add(new Wire { FromModuleId = player.Id, FromPortId = "rate", ToModuleId = shifter.Id, ToPortId = "rate" });
            device.Wires.Add(new Wire { FromModuleId = player.Id, FromPortId = "outL", ToModuleId = shifter.Id, ToPortId = "inL" });
            device.Wires.Add(new Wire { FromModuleId = player.Id, FromPortId = "outR", ToModuleId = shifter.Id, ToPortId = "inR" });
            // Whichever component ends the chain is wired to the device outputs.
            last = shifter.Id;
        }
        AddOutputs(device, last);
        return NewChannel(name, device);
    }

    private static void AddOutputs(ChainDevice device, Guid from)
    {
        // A null target module makes these the device's outer left and right outputs.
        device.Wires.Add(new Wire { FromModuleId = from, FromPortId = ChainMath.DefOutLeftPort, ToPortId = ChainMath.DefOutLeftPort });
        device.Wires.Add(new Wire { FromModuleId = from, FromPortId = ChainMath.DefOutRightPort, ToPortId = ChainMath.DefOutRightPort });
    }

    private static Channel NewChannel(string name, ChainDevice device)
    {
        var channel = new Channel { Name = name, Chain = { device } };
        // The channel's wiring comes from the default flow over its one-device chain.
        channel.Wires = ChainMath.DefaultFlowWires(channel.Chain);
        return channel;
    }
}
