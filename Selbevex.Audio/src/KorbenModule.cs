using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

public static class KorbenModule
{
    public static readonly Guid DefinitionId = Guid.Parse("5f0c0000-1000-4000-8000-000000000010");
    public const string Name = "Korben";
    public const int Bands = 5;

    public const int OutputLane = 5;
    public const int Lanes = 6;

    private const float RowPitch = 240f;
    private const float AmpToChain = 130f;
    private const float CrossoverX = 120f;
    private const float PhaseX = 340f;
    private const float PhaseStep = 200f;
    private const float ChainX = 960f;
    private const float GainX = 1170f;
    public const string EnabledParam = "korbenBandEnabled";

    /// <summary>The four boundaries that make five bands. Same boundary, same
    /// frequency --- a split does not drift as the bands above and below it come
    /// and go. 100/400/1600/6000 Hz: sub / low-mid / high-mid / presence-and-up.</summary>
    public static IReadOnlyList<float> DefaultSplits()
        => new[] { 100f, 400f, 1600f, 6000f };

    /// <summary>Which bands are switched in, read from the user's own placement. A
    /// device with no gains at all is a fresh five-band device.</summary>
    public static bool[] EnabledBands(ChainDevice? device)
    {
        var enabled = new bool[Bands];
        // A null device yields an empty list, so every band reads as on.
        var gains = device?.Components.Where(IsBandGain).ToList() ?? new();
        for (var band = 0; band < Bands; band++)
            enabled[band] = band >= gains.Count
                || gains[band].Params.GetValueOrDefault(EnabledParam, 1f) >= 0.5f;
        return enabled;
    }

    public static ModuleDefinition Build(
        IReadOnlyList<float>? splits = null, IReadOnlyList<bool>? enabled = null)
    {
        splits ??= DefaultSplits();
        var definition = new ModuleDefinition { Id = DefinitionId, Name = Name };

        //Four split points become four cascaded crossover stages: each stage's
        //high outputs feed the next, its lows make one band.
        var stages = new ModuleInstance[Bands - 1];
        for (var stage = 0; stage < stages.Length; stage++)
        {
            stages[stage] = new ModuleInstance
            {
                ModuleTypeId = "fx.crossover",
                Name = $"Split {stage + 1}",
                EditorX = CrossoverX,
                EditorY = 40 + stage * 160,
            };
            // Missing splits fall back by position: splits {80, 500} give 80, 500, 1600 and 6000
            // Hz. Values past the fourth are ignored, and their order is not checked.
            stages[stage].Params["freq"] = stage < splits.Count
                ? splits[stage] : DefaultSplits()[stage];
            //"freq" is exposed on the panel.
            stages[stage].InPanelPorts.Add("freq");
            definition.Components.Add(stages[stage]);
        }

        //Each band takes the source as it reaches its row and -- enabled or not --
        //keeps its phase: every allpass declared AFTER it is folded in at its own
        //centre. Disabling a band must not move its neighbours' phase.
        var tips = new (Guid?, string, string)[Bands];
        var amps = new List<ModuleInstance>();
        for (var band = 0; band < Bands; band++)
        {
            //Each band's top is the stage that leaves it the rest of the source.
            (Guid?, string, string) tip = band < 4
                ? (stages[band].Id, "lowL", "lowR")
                : (stages[3].Id, "highL", "highR");
            var rowY = 60 + band * RowPitch;
            var ampY = rowY + AmpToChain;
            // A band passes through an allpass at every split above its own. With the default
            // splits, band 1 gets 400, 1600 and 6000 Hz. Bands 4 and 5 get none, since stage 4 is
            // what separates them.
            for (var later = band + 1; later < stages.Length; later++)
            {
                var allpass = new ModuleInstance
                {
                    ModuleTypeId = "fx.allpass",
                    Name = $"Band {band + 1} phase {later}",
                    EditorX = PhaseX + (later - band - 1) * PhaseStep,
                    EditorY = ampY,
                };
                // The float is copied at build time, so the allpass keeps its own "freq" entry.
                allpass.Params["freq"] = stages[later].Params["freq"];
                definition.Components.Add(allpass);
                definition.Wires.Add(Wire(tip.Item1, tip.Item2, allpass.Id, "inL"));
                definition.Wires.Add(Wire(tip.Item1, tip.Item3, allpass.Id, "inR"));
                tip = (allpass.Id, "outL", "outR");
            }

            // A null list, or one shorter than Bands, switches the remaining bands on.
            var enable = enabled == null || band >= enabled.Count || enabled[band];

            //A band can be left off: its chain and input amp stay in place but are
            //not wired, and the lane goes straight to the band's gain, which
            //carries the switch.
            var chain = ModuleChain.Create($"Band {band + 1}", ChainX, ampY);
            definition.Components.Add(chain);

            //The band's input trim, between the crossover lane and the band's chain.
            var inputAmp = new ModuleInstance
            {
                ModuleTypeId = "fx.gain",
                Name = $"Band {band + 1} input amp",
                EditorX = ChainX,
                EditorY = rowY,
            };
            inputAmp.Params["gain"] = 1f;
            // The input amp is collected here and added after the toggles. A disabled band still
            // gets one, so every band's input trim keeps slot Bands + band.
            amps.Add(inputAmp);
            if (enable)
            {
                definition.Wires.Add(Wire(tip.Item1, tip.Item2, inputAmp.Id, "inL"));
                definition.Wires.Add(Wire(tip.Item1, tip.Item3, inputAmp.Id, "inR"));
                tip = (inputAmp.Id, "outL", "outR");
                definition.Wires.Add(Wire(tip.Item1, tip.Item2, chain.Id, "inL"));
                definition.Wires.Add(Wire(tip.Item1, tip.Item3, chain.Id, "inR"));
                tip = (chain.Id, "outL", "outR");
            }

            var amp = new ModuleInstance
            {
                ModuleTypeId = "fx.gain",
                Name = $"Band {band + 1} gain",
                EditorX = GainX,
                EditorY = ampY,
            };
            amp.Params["gain"] = 1f;
            // Only band gains carry EnabledParam. IsBandGain relies on it to tell them from the
            // input amps and the sum, which share the fx.gain type.
            amp.Params[EnabledParam] = enable ? 1f : 0f;
            definition.Components.Add(amp);
            definition.Wires.Add(Wire(tip.Item1, tip.Item2, amp.Id, "inL"));
            definition.Wires.Add(Wire(tip.Item1, tip.Item3, amp.Id, "inR"));
            tips[band] = (amp.Id, "outL", "outR");
        }

        //Mute and solo for every band, through one solo bank that every band
        //gain feeds.
        var bank = new ModuleInstance
        {
            ModuleTypeId = "fx.solobank",
            Name = "Mute / solo",
            EditorX = 1380,
            EditorY = 60,
        };
        definition.Components.Add(bank);
        for (var band = 0; band < Bands; band++)
        {
            var (from, fromL, fromR) = tips[band];
            definition.Wires.Add(Wire(from, fromL, bank.Id, SoloBankModule.InLeftPort(band)));
            definition.Wires.Add(Wire(from, fromR, bank.Id, SoloBankModule.InRightPort(band)));
            // From here on, each band's tip is its solo bank output, so the sum reads the signal
            // after mute and solo.
            tips[band] = (bank.Id, SoloBankModule.OutLeftPort(band), SoloBankModule.OutRightPort(band));
        }

        for (var kind = 0; kind < 2; kind++)
        {
            var mute = kind == 0;
            for (var band = 0; band < Bands; band++)
            {
                var button = new ModuleInstance
                {
                    ModuleTypeId = "ctl.toggle",
                    Name = $"Band {band + 1} {(mute ? "mute" : "solo")}",
                    EditorX = 1380 + (mute ? 0 : 150),
                    EditorY = 420 + band * 70,
                };
                button.Params["value"] = 0f;
                button.InPanelPorts.Add("value");
                definition.Components.Add(button);
                definition.Wires.Add(Wire(button.Id, "out", bank.Id,
                    mute ? SoloBankModule.MutePort(band) : SoloBankModule.SoloPort(band)));
            }
        }

        //The input amps go in after the band gains, so the gain slots number the
        //band gains first, then the input amps, then the sum.
        definition.Components.AddRange(amps);

        if (stages.Length > 0)
        {
            //Stage 0 takes the source; stage N takes stage N-1's highpass
            //outputs --- the lows fall out of the cascade.
            definition.Wires.Add(Wire(null, "inL", stages[0].Id, "inL"));
            definition.Wires.Add(Wire(null, "inR", stages[0].Id, "inR"));
            for (var stage = 1; stage < stages.Length; stage++)
            {
                definition.Wires.Add(Wire(stages[stage - 1].Id, "highL", stages[stage].Id, "inL"));
                definition.Wires.Add(Wire(stages[stage - 1].Id, "highR", stages[stage].Id, "inR"));
            }
        }

        var summer = new ModuleInstance
        {
            ModuleTypeId = "fx.gain",
            Name = "Sum",
            EditorX = 1590,
            EditorY = 60,
        };
        summer.Params["gain"] = 1f;
        definition.Components.Add(summer);
        foreach (var (trim, outL, outR) in tips)
        {
            definition.Wires.Add(Wire(trim, outL, summer.Id, "inL"));
            definition.Wires.Add(Wire(trim, outR, summer.Id, "inR"));
        }

        //The summed bands run through an output chain to the composite's outputs.
        var output = ModuleChain.Create("Output", 1800, 60);
        definition.Components.Add(output);
        definition.Wires.Add(Wire(summer.Id, "outL", output.Id, "inL"));
        definition.Wires.Add(Wire(summer.Id, "outR", output.Id, "inR"));
        definition.Wires.Add(Wire(output.Id, "outL", null, "outL"));
        definition.Wires.Add(Wire(output.Id, "outR", null, "outR"));
        ModuleFootprint.LayOut(definition, CleanUpMethod.FreeArea, CrossoverX, 40f);
        return definition;
    }

    public static ChainDevice CreateDevice(
        IReadOnlyList<float>? splits = null, IReadOnlyList<bool>? enabled = null)
    {
        var device = ModuleRegistry.DeviceFromDefinition(Build(splits, enabled));
        device.SourceDefinitionId = DefinitionId;
        device.Kind = ChainDeviceKind.Composite;
        device.Name = Name;
        return device;
    }

    //The composite's own amps, found through its top-level gain components: the
    //band gains first, then the input amps, then the sum.

    public static string BandGainTypeId => "fx.gain";

    /// <summary>The slot of a band's gain.</summary>
    public static string BandGainSlot(int band) => PresetMath.SlotKey(BandGainTypeId, band);

    /// <summary>The slot of a band's INPUT trim.</summary>
    public static string InputAmpSlot(int band) =>
        PresetMath.SlotKey(BandGainTypeId, Bands + band);

    public static string SumAmpSlot() => PresetMath.SlotKey(BandGainTypeId, 2 * Bands);

    public static ModuleInstance? SumAmp(ChainDevice? device)
        => device?.Components.Where(c => string.Equals(
                c.ModuleTypeId, BandGainTypeId, StringComparison.Ordinal)).ToList() is { Count: > 2 * Bands } gains
            ? gains[2 * Bands]
            : null;

    /// <summary>
    /// Counts the band gains present, not the enabled ones.
    /// </summary>
    public static int BandCountOf(ChainDevice? device)
        => device?.Components.Count(IsBandGain) ?? 0;

    public static ModuleInstance? SoloBank(ChainDevice? device)
    {
        if (device == null)
            return null;
        foreach (var component in device.Components)
            if (string.Equals(component.ModuleTypeId, "fx.solobank",
                    StringComparison.Ordinal))
                return component;
        return null;
    }

    /// <summary>The top-level band-enable gains, in their numbered order. These are
    /// structural --- they are flipped with the cascade, never carried by a preset.</summary>
    public static List<ModuleInstance> BandGains(ChainDevice? device)
        => device?.Components.Where(IsBandGain).ToList() ?? new();

    private static bool IsBandGain(ModuleInstance component)
        => component != null
            && string.Equals(component.ModuleTypeId, BandGainTypeId, StringComparison.Ordinal)
            && component.Params.ContainsKey(EnabledParam);

    /// <summary>
    /// The Nth mute (kind 0) or solo (kind 1) toggle, in their numbered order. Like
    /// the band-enable gains, they are structural: flipped with the cascade, never
    /// carried by a preset.
    /// </summary>
    public static ModuleInstance? FlagToggle(ChainDevice? device, int band, bool mute)
    {
        if (device == null || band < 0 || band >= Bands)
            return null;
        var toggles = new List<ModuleInstance>();
        foreach (var component in device.Components)
            if (string.Equals(component.ModuleTypeId, "ctl.toggle", StringComparison.Ordinal))
                toggles.Add(component);
        // Build adds all mute toggles before the solo toggles, so band 3 (index 2) has mute toggle
        // 2 and solo toggle 7.
        var index = mute ? band : Bands + band;
        return index < toggles.Count ? toggles[index] : null;
    }

    /// <summary>The slot of band N's mute toggle.</summary>
    public static string MuteToggleSlot(int band) => PresetMath.SlotKey("ctl.toggle", band);

    /// <summary>The slot that flips band N's solo.</summary>
    public static string SoloToggleSlot(int band) => PresetMath.SlotKey("ctl.toggle", Bands + band);

    private static bool[] BandFlags(ChainDevice? device, bool mute)
    {
        var flags = new bool[Bands];
        var bank = SoloBank(device);
        if (bank == null)
            return flags;
        Func<int, string> pinName = mute ? SoloBankModule.MutePort : SoloBankModule.SoloPort;
        for (var band = 0; band < Bands; band++)
        {
            var toggle = FlagToggle(device, band, mute);
            // A toggle's "value" wins, and the bank parameter is read only when the toggle is
            // absent. A missing parameter reads as 0, which means off.
            flags[band] = toggle != null
                ? toggle.Params.GetValueOrDefault("value") >= 0.5f
                : bank.Params.GetValueOrDefault(pinName(band)) >= 0.5f;
        }
        return flags;
    }

    public static bool[] MutedBands(ChainDevice? device) => BandFlags(device, mute: true);

    public static bool[] SoloedBands(ChainDevice? device) => BandFlags(device, mute: false);

    public static bool SetBandMute(ChainDevice? device, int band, bool muted)
        => SetBandFlag(device, band, mute: true, muted);

    public static bool SetBandSolo(ChainDevice? device, int band, bool soloed)
        => SetBandFlag(device, band, mute: false, soloed);

    private static bool SetBandFlag(ChainDevice? device, int band, bool mute, bool value)
    {
        // Returns false for a null device, a band outside 0 to 4, or a device with no solo bank.
        var bank = device == null || band < 0 || band >= Bands ? null : SoloBank(device);
        if (bank == null)
            return false;
        //The toggle is the authoritative switch; the bank's own parameter is only
        //the fallback for a device that has no toggles.
        var toggle = FlagToggle(device, band, mute);
        var target = toggle ?? bank;
        var port = toggle != null ? "value" : mute ? SoloBankModule.MutePort(band) : SoloBankModule.SoloPort(band);
        // Returns false without writing when the flag already has the requested state, so true
        // means a value changed.
        if ((target.Params.GetValueOrDefault(port) >= 0.5f) == value)
            return false;
        target.Params[port] = value ? 1f : 0f;
        return true;
    }

    /// <summary>Switch a band in or out of the cascade. Switching one off wires
    /// the source straight through past it; every path it authored is kept.</summary>
    public static bool SetBandEnabled(ChainDevice? device, int band, bool on)
    {
        if (device == null || band < 0 || band >= Bands)
            return false;
        var enabled = EnabledBands(device);
        if (enabled[band] == on)
            return false;
        enabled[band] = on;

        // Splits are read in component order. A device with fewer than four crossovers gets the
        // defaults for the rest.
        var splits = device.Components
            .Where(c => c.ModuleTypeId == "fx.crossover")
            .Select(c => c.Params.GetValueOrDefault("freq")).ToList();
        while (splits.Count < Bands - 1)
            splits.Add(DefaultSplits()[splits.Count]);
        //Parameter values and the lanes' insert chains are carried across the
        //rebuild and put back afterwards.
        var carried = PresetMath.CaptureValues(device);
        // Each lane's units are copied in order before the components are replaced. Lane order
        // follows Build: the five band chains, then the output chain.
        var lanes = new List<List<ChainDevice>>();
        foreach (var band_ in ModuleChain.In(device))
            lanes.Add(new List<ChainDevice>(band_.Chain));

        //Structural, like the slot count: the device is rebuilt wholesale.
        var rebuilt = ModuleRegistry.DeviceFromDefinition(Build(splits, enabled));
        // Only Components, Wires and SubDevices are replaced. The device object, its name and its
        // definition id stay as they were.
        device.Components.Clear();
        device.Components.AddRange(rebuilt.Components);
        device.Wires.Clear();
        device.Wires.AddRange(rebuilt.Wires);
        device.SubDevices.Clear();
        device.SubDevices.AddRange(rebuilt.SubDevices);

        var fresh = ModuleChain.In(device);
        // Only lanes present both before and after are restored; any extra old lanes are dropped.
        for (var lane = 0; lane < fresh.Count && lane < lanes.Count; lane++)
        {
            fresh[lane].Chain.Clear();
            fresh[lane].Chain.AddRange(lanes[lane]);
        }
        PresetMath.ApplyValues(device,
            new Preset { Name = "carried", TargetTypeId = PresetMath.ResolveTargetTypeId(device), Values = carried },
            applyComponentState: true);

        //The switch itself lives on the band's own output amp.
        var gains = BandGains(device);
        for (var index = 0; index < gains.Count && index < enabled.Length; index++)
            gains[index].Params[EnabledParam] = enabled[index] ? 1f : 0f;
        return true;
    }

    /// <summary>The components wired into one band lane's insert chain, in signal
    /// order. The crossover's own phase allpasses are not user inserts and are left out.</summary>
    public static IReadOnlyList<ModuleInstance> BandChain(ChainDevice? device, int band)
    {
        var chain = new List<ModuleInstance>();
        if (device == null)
            return chain;
        // Indices follow the fx.gain order: 0 to 4 are band gains, 5 to 9 are input amps, and 10
        // is the sum.
        var gains = device.Components.Where(c => c.ModuleTypeId == BandGainTypeId).ToList();
        if (band < 0 || band >= gains.Count)
            return chain;
        //Walk back from the band's gain to the crossover.
        Guid? cursor = gains[band].Id;
        while (cursor != null)
        {
            // Only the left input wire is followed. The walk stops at a crossover, at a missing
            // source, or at a wire from the composite's own input, which has a null id.
            var wire = device.Wires.FirstOrDefault(w => w.ToModuleId == cursor && w.ToPortId == "inL");
            if (wire == null || wire.FromModuleId == null)
                break;
            var source = device.Components.FirstOrDefault(c => c.Id == wire.FromModuleId);
            if (source == null || source.ModuleTypeId == "fx.crossover")
                break;
            // Allpasses are walked through but not listed. On an enabled band the walk also
            // collects the band's chain and its input amp.
            if (source.ModuleTypeId != "fx.allpass")
                chain.Insert(0, source);
            cursor = source.Id;
        }
        return chain;
    }

    /// <summary>Everything Korben would not already be carrying otherwise: every
    /// lane's insert chain, in order --- the part a plain value snapshot
    /// cannot reproduce, because nothing of it exists in a fresh
    /// <see cref="Build"/>. Lanes run from the first band to the output lane,
    /// <see cref="Lanes"/> in all.</summary>
    public static List<PresetDevice> CaptureStructure(ChainDevice? device)
    {
        var described = new List<PresetDevice>();
        if (device == null)
            return described;
        var slots = PresetMath.ComponentSlots(device.Components);
        for (var band = 0; band < Lanes; band++)
        {
            var chainHost = BandChainComponent(device, band);
            // A lane host with no known slot gives an empty Slot to every unit it holds.
            var bandSlot = chainHost != null && slots.TryGetValue(chainHost.Id, out var known) ? known : "";
            var lanes = BandLanes(device, band);
            for (var lane = 0; lane < lanes.Count; lane++)
            {
                var component = lanes[lane];
                described.Add(new PresetDevice
                {
                    //Qualified by the lane host's slot and the unit's position in it.
                    Slot = bandSlot.Length == 0 ? "" : $"{bandSlot}/{lane}",
                    //Empty for a unit not built from a definition.
                    SourceDefinitionId = component.SourceDefinitionId ?? Guid.Empty,
                    Name = component.Name,
                    Group = band,
                    Order = lane,
                });
            }
        }
        return described;
    }

    /// <summary>
    /// Reapply <see cref="CaptureStructure"/>'s record: clear and rebuild each
    /// lane's insert chain to list EXACTLY, in order, wherever it differs.
    /// Returns true if anything changed at all.
    /// </summary>
    public static bool ApplyStructure(ChainDevice? device, IReadOnlyList<PresetDevice> described,
        Func<Guid, ModuleDefinition?> resolve, List<string>? missing = null)
    {
        if (device == null || described == null || resolve == null)
            return false;
        var changed = false;
        for (var band = 0; band < Lanes; band++)
        {
            // A lane with no entries in the record is emptied, not left alone, because its count
            // then differs from any non-empty lane. Entries whose Group is outside 0 to Lanes - 1
            // are never read.
            var inBand = described.Where(d => d.Group == band).OrderBy(d => d.Order).ToList();
            var lanes = BandLanes(device, band);
            // Lanes are compared by definition id and count only. The same ids in the same order
            // leave the lane and its units' values untouched, even if names differ.
            var unchanged = lanes.Count == inBand.Count;
            for (var lane = 0; unchanged && lane < inBand.Count; lane++)
                unchanged = (lanes[lane].SourceDefinitionId ?? Guid.Empty) == inBand[lane].SourceDefinitionId;
            if (unchanged)
                continue;
            // BandLanes hands back the host's live Chain list, which RemoveFromBand edits, so the
            // loop runs over a copy. Enumerating the live list while removing from it would throw.
            foreach (var lane in lanes.ToList())
                RemoveFromBand(device, lane.Id);
            foreach (var entry in inBand)
            {
                var blueprint = resolve(entry.SourceDefinitionId);
                // An unresolved entry is reported in missing, by name or else by id, and skipped,
                // so the rebuilt lane is shorter than the record. The lane still counts as
                // changed.
                if (blueprint == null)
                    missing?.Add(string.IsNullOrWhiteSpace(entry.Name)
                        ? entry.SourceDefinitionId.ToString()
                        : entry.Name);
                else
                    InsertIntoBand(device, band, blueprint);
            }
            changed = true;
        }
        return changed;
    }

    /// <summary>Apply a whole preset to a Korben device: structure first
    /// (if it carries any), then values onto whatever is now present.</summary>
    public static bool ApplyPreset(ChainDevice? device, Preset? preset,
        Func<Guid, ModuleDefinition?> resolve, List<string>? missing = null)
    {
        if (device == null || preset == null)
            return false;
        // Structure goes first so that the values which follow can land on the inserted units.
        // Without a resolver, structure is skipped and only values are applied.
        if (preset.Devices.Count > 0 && resolve != null)
            ApplyStructure(device, preset.Devices, resolve, missing);
        PresetMath.ApplyValues(device, preset, applyComponentState: true);
        // True whenever a device and a preset are given, whether or not anything changed.
        return true;
    }

    /// <summary>
    /// The stock effect definition with the given id, or null if no stock effect
    /// has it.
    /// </summary>
    public static ModuleDefinition? ResolveStock(Guid definitionId)
    {
        foreach (var (_, definition, _) in StockEffects.All)
        {
            // Each stock definition is built in turn until one matches, so a lookup may build
            // every stock effect. The match returned is freshly built.
            var built = definition();
            if (built.Id == definitionId)
                return built;
        }
        return null;
    }

    /// <summary>The chain component hosting lane <paramref name="band"/>'s
    /// inserts, as listed by <see cref="ModuleChain.In"/>.</summary>
    public static ModuleInstance? BandChainComponent(ChainDevice? device, int band)
    {
        var lanes = ModuleChain.In(device);
        return band < 0 || band >= lanes.Count ? null : lanes[band];
    }

    public static IReadOnlyList<ChainDevice> BandLanes(ChainDevice? device, int band)
    {
        IReadOnlyList<ChainDevice>? lanes = BandChainComponent(device, band)?.Chain;
        return lanes ?? Array.Empty<ChainDevice>();
    }

    private static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort)
        => new() { FromModuleId = from, FromPortId = fromPort, ToModuleId = to, ToPortId = toPort };

    /// <summary>
    /// Add one stock unit to the end of lane <paramref name="band"/>, built from
    /// <paramref name="blueprint"/> and given its name.
    /// </summary>
    public static ChainDevice? InsertIntoBand(ChainDevice? device, int band, ModuleDefinition? blueprint)
    {
        var host = device == null || blueprint == null ? null : BandChainComponent(device, band);
        if (host == null)
            return null;
        var inserted = StockEffects.DeviceFrom(blueprint);
        inserted.Name = blueprint.Name;
        host.Chain.Add(inserted);
        return inserted;
    }

    /// <summary>
    /// Remove one unit from whichever lane holds it.
    /// </summary>
    public static bool RemoveFromBand(ChainDevice? device, Guid componentId)
    {
        if (device == null)
            return false;
        foreach (var band_ in ModuleChain.In(device))
            if (band_.Chain.RemoveAll(lane => lane.Id == componentId) > 0)
                return true;
        return false;
    }
}
