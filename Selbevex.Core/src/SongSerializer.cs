using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Selbevex.Core;

/// <summary>
/// The song file format is JSON around the song model. Every model value is a CLR property, serialised
/// by name under <see cref="Options"/>; public fields are never serialised. Every write stamps the current
/// format version, and files written at an older version are brought up to date by the migration on read.
/// </summary>
public static class SongSerializer
{
    /// <summary>
    /// Shared by every read and write here, so the three modifiers below also shape DeepClone and
    /// fragments. The modifiers match JSON property names, which equal the CLR names only while no
    /// naming policy is set.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never, // round trips must see every property, including zeroes
        // Every value serialises by name; a [JsonPropertyName] anywhere is a rename being made consciously.
        IncludeFields = false,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { HideGraphOfReferencedDevices, WriteSendsOnlyWhenPresent, WriteUpdatePromptOnlyWhenSet } }
    };

    /// <summary>
    /// Files above this number are refused on read, and Migrate stamps it on every song it returns.
    /// </summary>
    private const int FormatVersion = 40;

    /// <summary>Deep copy by a JSON round trip under <see cref="Options"/>.</summary>
    public static T DeepClone<T>(T value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The round trip applies the modifiers. A clone of a referenced ChainDevice therefore
        // comes back without its own components, wires and sub-devices. A channel with no sends
        // gets whatever Sends its initialiser gives.
        return JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Options), Options)
            ?? throw new InvalidOperationException("Round trip of " + typeof(T).Name + " produced null.");
    }

    /// A chain device with a <see cref="ChainDevice.Ref"/> takes its graph from the referenced definition,
    /// so its own components, wires and sub-devices are written only when it has no reference.
    private static void HideGraphOfReferencedDevices(JsonTypeInfo info)
    {
        if (info.Type != typeof(ChainDevice)) return;
        foreach (var property in info.Properties)
        {
            // These are JSON names. A [JsonPropertyName] on any of them would stop the match and
            // the graph would be written again.
            if (property.Name is "Components" or "Wires" or "SubDevices")
                property.ShouldSerialize = static (device, _) => ((ChainDevice)device).Ref == null;
        }
    }

    /// The update prompt baseline of a module reference is written only once it is nonzero.
    private static void WriteUpdatePromptOnlyWhenSet(JsonTypeInfo info)
    {
        if (info.Type != typeof(ModuleRef)) return;
        foreach (var property in info.Properties)
            if (property.Name == nameof(ModuleRef.UpdatePromptedVersion))
                property.ShouldSerialize = static (reference, _) => ((ModuleRef)reference).UpdatePromptedVersion > 0;
    }

    /// <summary>
    /// <see cref="Channel.Sends"/> is written only when a channel has a send, and <see cref="Channel.IsReturn"/>
    /// only when the channel is flagged a return.
    /// </summary>
    private static void WriteSendsOnlyWhenPresent(JsonTypeInfo info)
    {
        if (info.Type != typeof(Channel)) return;
        foreach (var property in info.Properties)
            if (property.Name == "Sends")
                property.ShouldSerialize = static (channel, _) => ((Channel)channel).Sends is { Count: > 0 };
            else if (property.Name == "IsReturn")
                property.ShouldSerialize = static (channel, _) => ((Channel)channel).IsReturn;
    }

    /// <summary>Serialise the song after preparing it for saving.</summary>
    public static string Serialize(Song song)
    {
        // Prepare changes the passed song itself, not a copy.
        Prepare(song);
        return JsonSerializer.Serialize(song, Options);
    }

    /// <summary>Capture the saveable state of the song for a later, background serialise + write.
    /// Prepares the song (channel order repair, pattern banks, module state capture) first.</summary>
    public static SongCapture Capture(Song song)
    {
        Prepare(song);
        return SongCapture.Take(song, remember: true);
    }

    private static void Prepare(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        ChannelTreeMath.RepairOrder(song);
        PatternBank.EnsureBanks(song);
        SongModules.CaptureState(song);
    }

    // Fragment round trips: any part of the model, with no envelope around it.
    public static string SerializeFragment<T>(T value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Fragments are neither prepared nor migrated and carry no format version.
        return JsonSerializer.Serialize(value, Options);
    }

    /// A saved module definition.
    public static string SerializeDefinition(ModuleDefinition definition) => JsonSerializer.Serialize(definition, Options);

    public static ModuleDefinition DeserializeDefinition(string json)
        => JsonSerializer.Deserialize<ModuleDefinition>(json, Options) ?? throw new InvalidDataException("Module definition deserialized to null.");

    /// A saved preset.
    public static string SerializePreset(Preset preset) => JsonSerializer.Serialize(preset, Options);

    public static Preset DeserializePreset(string json)
        => JsonSerializer.Deserialize<Preset>(json, Options) ?? throw new InvalidDataException("Preset deserialized to null.");

    /// One <see cref="ModuleDefinition"/> or a list of them, told apart by whether the document is a JSON array.
    public static List<ModuleDefinition> DeserializeDefinitionList(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // An empty or all-whitespace document is not an array, so it goes to the single-definition
        // path and fails there.
        return StartsWithArray(json)
            ? JsonSerializer.Deserialize<List<ModuleDefinition>>(json, Options) ?? throw new InvalidDataException("Module definition list deserialized to null.")
            : [DeserializeDefinition(json)];
    }

    public static List<Preset> DeserializePresetList(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        return StartsWithArray(json)
            ? JsonSerializer.Deserialize<List<Preset>>(json, Options) ?? throw new InvalidDataException("Preset list deserialized to null.")
            : [DeserializePreset(json)];
    }

    private static bool StartsWithArray(string json)
    {
        foreach (var character in json)
            if (!char.IsWhiteSpace(character)) return character == '[';
        return false;
    }

    /// The module UI layout, kept apart from the module definition.
    public static string SerializeUiLayout(ModuleUiLayout layout) => JsonSerializer.Serialize(layout, Options);

    public static ModuleUiLayout DeserializeUiLayout(string json)
        => JsonSerializer.Deserialize<ModuleUiLayout>(json, Options) ?? throw new InvalidDataException("Module UI layout deserialized to null.");

    /// <summary>
    /// A leading U+FEFF in the string encodes to EF BB BF and is stripped by the span overload.
    /// </summary>
    public static Song Deserialize(string json) => Deserialize(System.Text.Encoding.UTF8.GetBytes(json));

    /// <summary>Read a song from UTF-8 bytes: a leading BOM is skipped, songs from a newer format are
    /// rejected and older ones are migrated to the current format.</summary>
    public static Song Deserialize(ReadOnlySpan<byte> utf8Json)
    {
        // Utf8JsonReader does not skip a byte order mark itself and would reject the document at
        // its first byte.
        if (utf8Json.Length >= 3 && utf8Json[0] == 0xEF && utf8Json[1] == 0xBB && utf8Json[2] == 0xBF)
            utf8Json = utf8Json.Slice(3);

        // The version is checked before binding because unknown properties from a newer format
        // would otherwise be silently skipped under these options.
        int version = PeekFormatVersion(utf8Json);
        if (version > FormatVersion)
            throw new InvalidDataException($"Song has FormatVersion {version}; this build reads up to {FormatVersion}.");

        var reader = new Utf8JsonReader(utf8Json);
        return Migrate(JsonSerializer.Deserialize<Song>(ref reader, Options) ?? throw new InvalidDataException("Song deserialized to null."));
    }

    /// <summary>Read only the song's FormatVersion among its top-level properties without deserialising
    /// the whole song.</summary>
    private static int PeekFormatVersion(ReadOnlySpan<byte> utf8Json)
    {
        var reader = new Utf8JsonReader(utf8Json);
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
            throw new InvalidDataException("Not an selbevex studio song: no FormatVersion.");

        // Skip jumps over nested objects and arrays, so only a top-level FormatVersion counts. The
        // loop ends at the closing brace, and a song without the property is refused even at
        // version 0.
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            bool isVersion = reader.ValueTextEquals(nameof(Song.FormatVersion));
            // Truncated input ends the search and falls through to the error.
            if (!reader.Read()) break;
            // This throws if the value is not a number that fits an int.
            if (isVersion) return reader.GetInt32();
            reader.Skip();
        }
        throw new InvalidDataException("Not an selbevex studio song: no FormatVersion.");
    }

    /// <summary>Converts older song files up to the current model (v7: chain devices replace the channel graph;
    /// v19: lane devices fold into chains; v20: SoloBank flags become toggles; v21: channels join a hierarchy;
    /// v26: clip resize mode becomes a clip window; v33: patterns fold into bank folders; v35: trick regions
    /// move to clip phase; v37: sample clip conversion).</summary>
    private static Song Migrate(Song song)
    {
        // The steps run oldest first, each gated on the version read from the file. A v5 file runs
        // all of them, and the v19 step relies on the chains that v7 creates.
        if (song.FormatVersion < 7)
            foreach (var channel in song.Channels)
                MigrateGraphToChain(channel);

        if (song.FormatVersion < 19)
            foreach (var channel in song.Channels)
                foreach (var device in channel.Chain)
                    MigrateLanesToChains(device);

        if (song.FormatVersion < 20)
            foreach (var channel in song.Channels)
                foreach (var device in channel.Chain)
                    MigrateSoloBankFlagsToToggles(device);

        if (song.FormatVersion < 21)
            MigrateChannelsToHierarchy(song);

        if (song.FormatVersion < 26)
            foreach (var channel in song.Channels)
                foreach (var clip in channel.Clips)
                    MigrateResizeModeToWindow(clip, song);

        if (song.FormatVersion < 33)
            PatternBank.MigrateToFolders(song);

        if (song.FormatVersion < 35)
            MigrateTricksToClipPhase(song);

        if (song.FormatVersion < 37)
            SampleClipConversion.Convert(song, at: null);

        // These steps run for every song, the current version included.
        PatternBank.EnsureBanks(song);
        SampleClipLinks.Normalize(song);
        ChannelTreeMath.RepairOrder(song);
        // Definitions that carry a published origin are not kept in a stored song.
        song.ModuleDefinitions.RemoveAll(definition => definition.Origin?.PublishedAs != null);
        SwitchPairs.NormaliseLegacy(song);
        FourTapEchoIdentity.StampSong(song);
        foreach (var channel in song.Channels)
            channel.Sends ??= [];

        // Stamped last so every gate above still sees the file's own version.
        song.FormatVersion = FormatVersion;
        return song;
    }

    /// <summary>v35: the trick regions of every automation lane are converted to clip-phase regions over
    /// the song's length in beats.</summary>
    private static void MigrateTricksToClipPhase(Song song)
    {
        // A zero length or meter counts as 1. For example, 8 bars × 4 beats gives 32.0. The cast
        // before multiplying keeps the product out of int overflow.
        double songBeatCount = (double)Math.Max(1, song.LengthBars) * Math.Max(1, song.BeatsPerBar);

        foreach (var channel in song.Channels)
            foreach (var lane in channel.AutomationLanes)
                if (lane.TrickRegions.Count > 0)
                    lane.TrickRegions = TrickLaneMath.FromBeatResetPhase(lane.TrickRegions, songBeatCount);
    }

    /// <summary>v26: the clip tempo ratio resets to 1, and a pattern clip not in the legacy resize mode 1
    /// is shortened to the pattern content left after its offset.</summary>
    private static void MigrateResizeModeToWindow(LoopClip clip, Song song)
    {
        clip.TempoRatio = 1d;
        // Resize mode 1 and clips without a pattern keep their length; only the ratio resets.
        if (clip.LegacyResizeMode == 1 || clip.PatternId is not { } patternId)
            return;

        // A missing pattern counts as 192 ticks, the same figure the bar rounding below uses.
        int patternTicks = song.Patterns.Find(pattern => pattern.Id == patternId)?.LengthTicks ?? 192;
        int effectiveTicks = ClipPlacementMath.EffectiveLengthTicks(clip);
        // This is at least 1 tick even when the offset lies past the pattern's end. For example, a
        // 384-tick pattern at offset 100 leaves 284.
        int availableTicks = Math.Max(1, patternTicks - clip.ContentOffsetTicks);
        if (effectiveTicks <= availableTicks)
            return;

        clip.LengthTicks = availableTicks;
        // Rounds up. 284 ticks gives (284 + 191) / 192 = 2 bars, and 192 ticks gives 1.
        clip.LengthBars = Math.Max(1, (availableTicks + 192 - 1) / 192);
    }

    // v21: every channel except the master is attached under the master.
    private static void MigrateChannelsToHierarchy(Song song)
    {
        // With no master found, every channel ends at the top level.
        var master = ChannelTreeMath.Master(song.Channels);
        foreach (var channel in song.Channels)
            channel.ParentId = channel == master ? null : master?.Id;
    }

    /// SoloBank carried per-band solo and mute as parameters (<c>solo{i}</c>/<c>mute{i}</c>); v20 splits
    /// each into a <c>ctl.toggle</c> feeding the same parameter. Devices that already hold a toggle are
    /// left alone.
    private static void MigrateSoloBankFlagsToToggles(ChainDevice device)
    {
        // Nested devices convert first, each on its own components and wires.
        foreach (var child in device.SubDevices)
            MigrateSoloBankFlagsToToggles(child);

        foreach (var module in device.Components)
            foreach (var inner in module.Chain)
                MigrateSoloBankFlagsToToggles(inner);

        var soloBank = device.Components.Find(module => string.Equals(module.ModuleTypeId, SoloBankTypeId, StringComparison.Ordinal));
        // A device that already has a toggle is skipped, so the step does not add a second set.
        if (soloBank == null || device.Components.Exists(module => string.Equals(module.ModuleTypeId, ToggleTypeId, StringComparison.Ordinal)))
            return;

        // SoloBank has eight stereo inputs (in0L..in7R); the highest wired one sets the band count.
        int bands = 0;
        // Only the highest wired band counts. A single wire into in2R gives 3 bands, and bands 0
        // and 1 get toggles even if unwired.
        foreach (var wire in device.Wires)
            if (wire.ToModuleId == soloBank.Id)
                for (int i = 0; i < SoloBankStrips; i++)
                    if (wire.ToPortId == "in" + i + "L" || wire.ToPortId == "in" + i + "R")
                        bands = Math.Max(bands, i + 1);
        if (bands == 0)
            return;

        var toggles = new List<ModuleInstance>();
        // Mute toggles come first (x + 210), then solo (x + 360), one row every 70 units per band.
        for (int each = 0; each < 2; each++)
        {
            bool isMute = each == 0;
            for (int b = 0; b < bands; b++)
            {
                string flagParameter = (isMute ? "mute" : "solo") + b;
                var toggle = new ModuleInstance
                {
                    ModuleTypeId = ToggleTypeId,
                    Name = "Band " + (b + 1) + " " + (isMute ? "mute" : "solo"),
                    EditorX = soloBank.EditorX + (isMute ? 210f : 360f),
                    EditorY = soloBank.EditorY + b * 70f
                };
                // A band with no stored flag starts at 0.
                toggle.Params["value"] = soloBank.Params.TryGetValue(flagParameter, out var old) ? old : 0f;
                toggles.Add(toggle);
                device.Wires.Add(new Wire
                {
                    FromModuleId = toggle.Id,
                    FromPortId = "out",
                    ToModuleId = soloBank.Id,
                    ToPortId = flagParameter
                });
            }
        }
        device.Components.AddRange(toggles);
    }

    private const string SoloBankTypeId = "fx.solobank";
    private const string ToggleTypeId = "ctl.toggle";
    private const int SoloBankStrips = 8;

    /// v19: each serial run of lane devices is folded into a sub-chain (an <c>fx.chain</c> module). The
    /// run's inside wires are removed; wires crossing the boundary reattach to the group module's stereo
    /// input/output ports. Lanes fed by another lane are not heads and start no run of their own.
    private static void MigrateLanesToChains(ChainDevice device)
    {
        foreach (var child in device.SubDevices)
            MigrateLanesToChains(child);

        var byId = new Dictionary<Guid, ChainDevice>();
        foreach (var child in device.SubDevices) byId[child.Id] = child;
        if (byId.Count == 0) return;

        var lanes = new List<ModuleInstance>();
        foreach (var module in device.Components)
            if (byId.ContainsKey(module.Id))
                lanes.Add(module);
        if (lanes.Count == 0) return;

        var consumed = new HashSet<Guid>();
        foreach (var head in lanes)
        {
            // A lane counts as fed by another lane only through its inL wire.
            var headWire = device.Wires.Find(wire => wire.ToModuleId == head.Id && wire.ToPortId == "inL");
            // A lane already taken into an earlier run starts none of its own.
            if (consumed.Contains(head.Id)) continue;
            if (headWire?.FromModuleId is { } fromId && byId.ContainsKey(fromId)) continue; // not a head

            // Walk the serial chain head -> tail.
            var sequence = new List<ModuleInstance>();
            var at = head;
            // Add fails on a lane already seen, which also ends a run whose lanes are wired in a
            // loop.
            while (at != null && consumed.Add(at.Id))
            {
                sequence.Add(at);
                // The run follows outL only.
                var next = device.Wires.Find(wire => wire.FromModuleId == at.Id && wire.FromPortId == "outL");
                at = next?.ToModuleId is { } toId && byId.ContainsKey(toId)
                    ? lanes.Find(lane => lane.Id == toId)
                    : null;
            }

            var group = new ModuleInstance { ModuleTypeId = "fx.chain", EditorX = head.EditorX, EditorY = head.EditorY };
            foreach (var member in sequence)
            {
                group.Chain.Add(byId[member.Id]);
                device.SubDevices.Remove(byId[member.Id]);
            }

            var tail = sequence[^1];
            // Retargeting must come before the removal below, which drops every wire still
            // touching a member, including wires to other ports.
            foreach (var wire in device.Wires)
            {
                if (wire.ToModuleId == head.Id && (wire.ToPortId == "inL" || wire.ToPortId == "inR"))
                {
                    wire.ToModuleId = group.Id;
                    continue;
                }
                if (wire.FromModuleId == tail.Id && (wire.FromPortId == "outL" || wire.FromPortId == "outR"))
                    wire.FromModuleId = group.Id;
            }

            var members = new HashSet<Guid>(sequence.ConvertAll(member => member.Id));
            device.Wires.RemoveAll(wire => (wire.FromModuleId is { } from && members.Contains(from))
                                        || (wire.ToModuleId is { } to && members.Contains(to)));
            // The group goes in at the head's index while the head is still listed, so it takes
            // the run's place in component order.
            device.Components.Insert(device.Components.IndexOf(head), group);
            device.Components.RemoveAll(c => members.Contains(c.Id));
        }
    }

    /// Pre-v7 format: Channel.Modules/Wires is an implicit graph. Each such channel gets a single
    /// generator chain device wrapping those modules and wires.
    private static void MigrateGraphToChain(Channel channel)
    {
        // Channels without modules keep no wires, since nothing would contain them.
        if (channel.Modules.Count == 0)
        {
            channel.Wires.Clear(); // dangling pre-v7 graph wires with nothing to contain them
            return;
        }

        var device = new ChainDevice
        {
            Kind = ChainDeviceKind.Generator,
            Components = channel.Modules,
            Wires = channel.Wires
        };

        // Wires without a destination module lead to the device output: input port names become output ones.
        foreach (var wire in device.Wires)
            if (wire.ToModuleId == null)
                wire.ToPortId = wire.ToPortId == "inL" ? "outL" :
                                wire.ToPortId == "inR" ? "outR" : wire.ToPortId;

        channel.Modules = [];
        channel.Chain.Add(device);
        // The channel's own wires are replaced by the default flow through its new chain.
        channel.Wires = ChainMath.DefaultFlowWires(channel.Chain);
    }
}
