using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Legacy.Model;
using Selbevex.Legacy.Packs;

namespace Selbevex.Legacy;

/// <summary>
/// Maps a parsed legacy song onto a Song.
/// </summary>
public static class LegacySongImporter
{
    /// <summary>
    /// Base guids of the long-loop products; only their leading characters matter (see
    /// IsFromLongLoopPack).
    /// </summary>
    private static readonly Guid[] LongLoopProducts =
    {
        Guid.Parse("0FF733A5-10BA-4542-A28D-D598EDB7078C"),
        Guid.Parse("b7f5e4ad-cfc8-4382-8b2d-90d1d98dc01f"),
    };

    /// <param name="channelTypePrettyName">Lookup from a channel-type short name to its display
    /// label, used only when the song left a channel's <c>name</c> blank. Without a label the
    /// last "_" token of the short name is used.</param>
    public static Song Import(LegacySongData legacy, Func<string, string?>? channelTypePrettyName = null)
    {
        // Null text fields become empty strings; the pitch engine is limited to RubberBand or the
        // MNTSV4 default.
        var song = new Song
        {
            Id = legacy.UID,
            Name = legacy.Name ?? "",
            Author = legacy.Author ?? "",
            Blurb = legacy.Blurb ?? "",
            LastModified = legacy.LastModified,
            CloudFolder = legacy.Folder ?? "",
            Bpm = legacy.BPM,
            LengthBars = legacy.SongLength,
            TimeStretch = legacy.TimeStretch,
            PitchEngine = ShippedPitchEngine(legacy.PitchEngineName),
            Origin = SongOrigin.Edit
        };

        // Channels are imported in OrderedChannels order, and that order fixes which clip is seen
        // first in FillWaveBank.
        foreach (var lc in legacy.OrderedChannels)
            song.Channels.Add(ImportChannel(lc, channelTypePrettyName));

        // The wave bank is built after all channels exist, and the limiter added last, so it ends
        // up at the end of the master chain.
        FillWaveBank(song, legacy.Normalize);
        AddLegacyLimiter(song);
        return song;
    }

    private static string ShippedPitchEngine(string? name)
        => name == "RubberBand" ? name : "MNTSV4";

    private static void AddLegacyLimiter(Song song)
    {
        var master = song.Channels.Find(c => c.IsMaster);
        // The master is skipped when it already has a limiter, so importing twice never stacks a
        // second one.
        if (master is null || master.Chain.Exists(LegacyLimiterModule.IsLimiter))
            return;
        master.Chain.Add(LegacyLimiterModule.CreateDevice(true));
    }

    /// <param name="normalize">The song-level loop normalize setting, stamped on every entry.</param>
    private static void FillWaveBank(Song song, bool normalize)
    {
        var seen = new HashSet<Guid>();
        var typeCounters = new Dictionary<string, int>();
        foreach (var channel in song.Channels)
        {
            // Clips are walked by bar within each channel, so entry names number loops in the
            // order they first play.
            foreach (var clip in channel.Clips.OrderBy(c => c.Bar))
            {
                // Keys on the loop-library id when there is one, else the legacy id; a clip with
                // neither is skipped, and a repeated key is added once.
                if ((clip.BetterLoopId ?? clip.LoopId) is not { } key || !seen.Add(key))
                    continue;
                // Counters are kept per type name, so the first two bass loops become "bass 1" and
                // "bass 2" while drums restart at 1.
                string typeName = string.IsNullOrEmpty(channel.SourceChannelType)
                        ? "loop" : channel.SourceChannelType;
                typeCounters.TryGetValue(typeName, out int n);
                typeCounters[typeName] = ++n;
                song.WaveBank.Entries.Add(new WaveBankEntry
                {
                    Name = $"{typeName} {n}",
                    PackId = clip.PackId,
                    LoopId = key,
                    SourceChannelType = channel.SourceChannelType,
                    Normalize = normalize,
                    SourceLengthFrames = IsFromLongLoopPack(key) ? 432000 : 0
                });
            }
        }
    }

    /// <summary>True if the loop id belongs to one of the long-loop pack products. Compares all
    /// but the last 7 characters of the guid, ordinally.</summary>
    public static bool IsFromLongLoopPack(Guid loopId)
    {
        string id = loopId.ToString();
        foreach (var product in LongLoopProducts)
        {
            string p = product.ToString();
            // Compares all but the last 7 chars of a 36-char guid string (29 chars), so loops
            // whose final 7 chars differ still match the product.
            if (string.Compare(id, 0, p, 0, p.Length - 7, StringComparison.Ordinal) == 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The display name for a channel type when the song left <c>name</c> blank: the supplied
    /// label when there is one, else the last "_" token of the short name.
    /// </summary>
    private static string DefaultChannelName(string typeName, Func<string, string?>? prettyName)
    {
        if (string.IsNullOrEmpty(typeName))
            return "";
        string? label = prettyName?.Invoke(typeName);
        return string.IsNullOrWhiteSpace(label)
            ? typeName.Split('_').Last()
            : label;
    }

    /// <summary>
    /// A legacy channel's display name: carried verbatim when present or for the master
    /// channel, else the default name for the channel format's type.
    /// </summary>
    public static string ChannelDisplayName(LegacyChannel legacy, Func<string, string?>? channelTypePrettyName = null)
    {
        ArgumentNullException.ThrowIfNull(legacy);
        // A master channel keeps its own name even when blank, giving "" rather than a derived
        // default.
        return !string.IsNullOrWhiteSpace(legacy.Name) || legacy.IsMaster
            ? legacy.Name ?? ""
            : DefaultChannelName(LegacySongReader.ChannelTypeName(legacy.ChannelFormat ?? ""), channelTypePrettyName);
    }

    private static Channel ImportChannel(LegacyChannel legacy, Func<string, string?>? channelTypePrettyName)
    {
        string typeName = LegacySongReader.ChannelTypeName(legacy.ChannelFormat ?? "");
        var channel = new Channel
        {
            Id = legacy.Id,
            Name = ChannelDisplayName(legacy, channelTypePrettyName),
            Position = legacy.Position,
            IsMaster = legacy.IsMaster,
            SourceChannelType = typeName,
            MixerVolume = legacy.Mixer,
            RedFilter = legacy.RedFilter,
            BlueFilter = legacy.BlueFilter,
            ReverbType = string.IsNullOrEmpty(legacy.ReverbType) ? "Big Room" : legacy.ReverbType,
            LeftEchoTicks = legacy.LeftEchoTicks,
            RightEchoTicks = legacy.RightEchoTicks,
            SideChainSourceId = legacy.SideChainSource,
            IsMuted = legacy.IsMuted,
            IsSolo = legacy.IsSolo
        };

        // Blocks are added in bar order; null blocks leave no clip.
        foreach (var (bar, block) in legacy.Blocks.OrderBy(kv => kv.Key))
        {
            if (block is not null)
                channel.Clips.Add(ImportBlock(bar, block, legacy.IsMaster ? "" : typeName));
        }

        return channel;
    }

    private static LoopClip ImportBlock(int bar, LegacyBlockData block, string channelTypeName)
    {
        var clip = new LoopClip
        {
            Bar = bar,
            PackId = block.Pack,
            LoopId = block.Loop,
            // Blocks that carry no loop-library id get one resolved from the legacy loop id;
            // none for the master channel or a blank channel type.
            BetterLoopId = block.BetterLoop ?? ResolveBetterId(block.Loop, channelTypeName),
            Slice = block.Slice
        };

        var sliceModels = block.SliceModel ?? Array.Empty<LegacySliceModel?>();
        // Always four quarters; missing or null slice models leave that quarter with no trigger
        // effects.
        for (int q = 0; q < 4; q++)
        {
            var model = q < sliceModels.Length ? sliceModels[q] : null;
            if (model?.TriggerFx != null)
            {
                foreach (var fx in model.TriggerFx)
                    clip.QuarterTriggerFx[q].Add(new TriggerFxRef { EffectId = fx.Id, Param = fx.Param });
            }
        }

        var lanes = block.AutomationSystem ?? Array.Empty<LegacyAutomationSystem?>();
        // All four lanes are always set, with default lanes where the song has fewer or null
        // systems.
        for (int lane = 0; lane < 4; lane++)
        {
            var system = lane < lanes.Length ? lanes[lane] : null;
            clip.Automation[lane] = ImportLane(lane, system);
        }

        return clip;
    }

    /// <summary>
    /// The loop-library id of a legacy loop id, built from the legacy id and the channel type's
    /// id (looked up by the last "_" token of the channel type name). None where there is no
    /// loop id, no channel type, or the channel is the master.
    /// </summary>
    internal static Guid? ResolveBetterId(Guid? legacyLoopId, string channelTypeName)
    {
        // "master" is checked case-insensitively here, besides the master-flag check in
        // ImportChannel.
        if (legacyLoopId is not { } legacy
            || string.IsNullOrEmpty(channelTypeName)
            || channelTypeName.Equals("master", StringComparison.OrdinalIgnoreCase))
            return null;
        int chanType = LegacyPackLibrary.ChannelTypeIdFor(
            channelTypeName.Split('_').Last());
        return GuidBuilder.BetterIdFromLegacyId(legacy, chanType);
    }

    /// <summary>
    /// Carries a legacy automation system into a lane: up to four segments, each with its
    /// start/end values and trick modulator.
    /// </summary>
    private static SegmentAutomationLane ImportLane(int laneIndex, LegacyAutomationSystem? system)
    {
        // Starts from the default lane so that missing or null segments keep their defaults rather
        // than being cleared.
        var lane = SegmentAutomationLane.CreateDefault(laneIndex);
        if (system?.Automation is not { } segments)
            return lane;

        // Segments past the fourth are ignored.
        for (int i = 0; i < 4 && i < segments.Length; i++)
        {
            if (segments[i] is not { } src)
                continue;
            lane.Segments[i] = new AutomationSegment
            {
                Start = src.Start,
                End = src.End,
                AmpStart = src.AmpStart,
                AmpEnd = src.AmpEnd,
                Trick = new TrickModulator
                {
                    Type = src.TrickSystem?.Type ?? 0,
                    Pos = src.TrickSystem?.Pos ?? 0,
                    Speed = src.TrickSystem?.Speed ?? 4
                }
            };
        }
        return lane;
    }
}
