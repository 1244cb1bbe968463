/*
 * Models per-channel lanes of effect slots and the beat regions that switch them on, plus the
 * arithmetic for editing and querying those regions. Region spans are half-open, so StartBeats is
 * inside and EndBeats is outside. A region later in a lane's list counts as on top of earlier
 * ones. The editing methods do not change the lane. They return cloned lists sorted by start, and
 * the caller must store the result back. TfxSlotFactory builds slots from presets and tags presets
 * for use with these lanes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Core;

public sealed class TfxLane
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public TfxPlacement Placement { get; set; }
    public List<TfxSlot> Slots { get; set; } = new();
    public List<TfxRegion> Regions { get; set; } = new();
}

public sealed class TfxSlot
{
    public const int MaxCodeLength = 4;

    public Guid Id { get; set; } = Guid.NewGuid();
    public string ModuleTypeId { get; set; } = "";
    public string PresetName { get; set; } = "";
    public string Code { get; set; } = "";
    public Dictionary<string, float> Params { get; set; } = new();
}

public sealed class TfxRegion
{
    public double StartBeats { get; set; }
    public double LengthBeats { get; set; }
    public Guid SlotId { get; set; }
    public double EndBeats => StartBeats + LengthBeats;
}

public static class TfxLaneMath
{
    public const int MaxLanesPerChannel = 3;
    public const int MaxStack = 8;

    /// <summary>
    /// Grid step is a quarter of the bar: 4 beats per bar gives 1.0 and 3 gives 0.75. Zero or
    /// negative falls back to 4, which gives 1.0.
    /// </summary>
    public static double SnapBeats(int beatsPerBar)
    {
        return (beatsPerBar > 0 ? beatsPerBar : 4) / 4.0;
    }

    public static TfxLane? Find(Channel channel, TfxPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(channel);
        return channel.TfxLanes.Find(l => l.Placement == placement);
    }

    /// <summary>
    /// Returns the lane that already exists, so a placement never gets a second lane. A new lane is
    /// added and the list is re-sorted by Placement's CompareTo, which keeps lanes in placement
    /// order.
    /// </summary>
    public static TfxLane Ensure(Channel channel, TfxPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(channel);
        var existing = Find(channel, placement);
        if (existing is not null) return existing;

        var lane = new TfxLane { Placement = placement };
        channel.TfxLanes.Add(lane);
        channel.TfxLanes.Sort((a, b) => a.Placement.CompareTo(b.Placement));
        return lane;
    }

    public static List<TfxRegion> Place(TfxLane lane, TfxRegion region)
    {
        ArgumentNullException.ThrowIfNull(lane);
        return Place(lane.Regions, region);
    }

    /// <summary>
    /// A region with zero or negative length, or one that would make the stack deeper than
    /// MaxStack, is dropped without an error. The caller still gets an unchanged copy in that case.
    /// OrderBy is stable, so a new region that starts at the same beat as existing ones lands after
    /// them and becomes topmost.
    /// </summary>
    public static List<TfxRegion> Place(IReadOnlyList<TfxRegion> regions, TfxRegion region)
    {
        ArgumentNullException.ThrowIfNull(regions);
        ArgumentNullException.ThrowIfNull(region);

        var output = new List<TfxRegion>();
        foreach (var existing in regions) output.Add(Clone(existing));
        if (region.LengthBeats <= 0) return output;

        int depth = DeepestOverlap(output, region);
        if (depth >= MaxStack) return output;

        output.Add(Clone(region));
        return output.OrderBy(r => r.StartBeats).ToList();
    }

    /// <summary>
    /// Overlap depth only rises at a region's start, so it is enough to count coverage at the
    /// span's start and at each existing start inside the span. For regions [0,4) and [2,6) and a
    /// span [1,5), the probes are 1 and 2. Their depths are 1 and 2, so the result is 2. Only
    /// existing regions are counted, so a result of 7 still lets the new region in, for a total of
    /// 8.
    /// </summary>
    private static int DeepestOverlap(IReadOnlyList<TfxRegion> regions, TfxRegion span)
    {
        int deepest = 0;
        var probes = new List<double> { span.StartBeats };
        foreach (TfxRegion region in regions)
        {
            if (region.StartBeats > span.StartBeats && region.StartBeats < span.EndBeats)
                probes.Add(region.StartBeats);
        }

        foreach (double probe in probes)
        {
            int depth = 0;
            foreach (TfxRegion region in regions)
            {
                if (probe >= region.StartBeats && probe < region.EndBeats)
                    depth++;
            }

            deepest = Math.Max(deepest, depth);
        }

        return deepest;
    }

    /// <summary>
    /// Scans the whole list and keeps the last match, which makes later regions win where they
    /// overlap.
    /// </summary>
    public static TfxRegion? RegionAt(TfxLane lane, double atBeats)
    {
        ArgumentNullException.ThrowIfNull(lane);
        TfxRegion? topmost = null;
        foreach (var region in lane.Regions)
        {
            if (atBeats >= region.StartBeats && atBeats < region.EndBeats)
                topmost = region;
        }

        return topmost;
    }

    public static List<TfxRegion> RegionsAt(TfxLane lane, double atBeats)
    {
        ArgumentNullException.ThrowIfNull(lane);
        var covering = new List<TfxRegion>();
        foreach (var region in lane.Regions)
        {
            if (atBeats >= region.StartBeats && atBeats < region.EndBeats)
                covering.Add(region);
        }

        return covering;
    }

    /// <summary>
    /// Removes only the topmost region at that beat, matched by reference. If nothing covers the
    /// beat, the result is a full cloned copy.
    /// </summary>
    public static List<TfxRegion> RemoveAt(TfxLane lane, double atBeats)
    {
        ArgumentNullException.ThrowIfNull(lane);
        var topmost = RegionAt(lane, atBeats);
        var output = new List<TfxRegion>();
        foreach (var r in lane.Regions)
        {
            if (!ReferenceEquals(r, topmost)) output.Add(Clone(r));
        }

        return output;
    }

    public static Guid ActiveSlotAt(TfxLane lane, double beats)
    {
        ArgumentNullException.ThrowIfNull(lane);
        // Guid.Empty signals that no region covers the beat.
        return RegionAt(lane, beats)?.SlotId ?? Guid.Empty;
    }

    public static List<Guid> ActiveSlotsAt(TfxLane lane, double beats)
    {
        ArgumentNullException.ThrowIfNull(lane);
        var ids = new List<Guid>();
        foreach (var region in lane.Regions)
        {
            if (beats >= region.StartBeats && beats < region.EndBeats)
                ids.Add(region.SlotId);
        }

        return ids;
    }

    public static bool IsSlotActiveAt(TfxLane lane, Guid slotId, double beats)
    {
        ArgumentNullException.ThrowIfNull(lane);
        // An empty id never counts as active, even when a region carries an empty SlotId.
        if (slotId == Guid.Empty) return false;
        foreach (var region in lane.Regions)
        {
            if (region.SlotId == slotId && beats >= region.StartBeats && beats < region.EndBeats)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Fine mode only clamps to zero. Otherwise the value is rounded to the grid with Math.Round's
    /// default to-even rule. With a 1.0 grid, 2.5 becomes 2 and 2.3 becomes 2.
    /// </summary>
    public static double Snap(double beats, bool fine, int beatsPerBar)
    {
        if (fine) return Math.Max(0, beats);
        double grid = SnapBeats(beatsPerBar);
        return Math.Max(0, Math.Round(beats / grid) * grid);
    }

    /// <summary>
    /// Strips all whitespace, uppercases invariantly and keeps at most four characters, so " dl y
    /// x2 " becomes "DLYX".
    /// </summary>
    public static string NormaliseCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "";
        var filtered = new string(code.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        return filtered.Length > 4 ? filtered[..4] : filtered;
    }

    /// <summary>
    /// A name of several words gives their initials, so "low-pass filter" becomes "LPF". A single
    /// word is truncated, so "reverb" becomes "REVE". A blank name gives "FX".
    /// </summary>
    public static string CodeFrom(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "FX";
        var words = name.Split(new[] { ' ', '-', '_', '.' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 1)
            return NormaliseCode(new string(words.Select(w => w[0]).ToArray()));

        return NormaliseCode(name);
    }

    private static TfxRegion Clone(TfxRegion region)
        => new() { StartBeats = region.StartBeats, LengthBeats = region.LengthBeats, SlotId = region.SlotId };
}

public static class TfxSlotFactory
{
    /// <summary>
    /// Returns null unless the preset is tagged for these lanes and names a target type. An
    /// explicit code is normalised, and otherwise one is derived from the name. The preset must
    /// hold no more than one Values entry. If it holds more, the slot is discarded and the result
    /// is null. If it holds exactly one, that entry's key/value pairs are copied into Params.
    /// </summary>
    public static TfxSlot? FromPreset(Preset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        if (!preset.IsTfx || string.IsNullOrEmpty(preset.TargetTypeId)) return null;

        var slot = new TfxSlot
        {
            ModuleTypeId = preset.TargetTypeId,
            PresetName = preset.Name,
            Code = string.IsNullOrEmpty(preset.Code)
                ? TfxLaneMath.CodeFrom(preset.Name)
                : TfxLaneMath.NormaliseCode(preset.Code),
        };

        var onlyValues = preset.Values.Count == 1
            ? preset.Values.Values.First()
            : null;
        if (preset.Values.Count > 1) return null;

        if (onlyValues != null)
        {
            foreach (var kv in onlyValues)
                slot.Params[kv.Key] = kv.Value;
        }

        return slot;
    }

    /// <summary>
    /// Changes the preset in place. A blank code falls back to one derived from the preset name.
    /// </summary>
    public static void MarkAsTfx(Preset preset, string? code)
    {
        ArgumentNullException.ThrowIfNull(preset);
        preset.IsTfx = true;
        preset.Code = string.IsNullOrWhiteSpace(code)
            ? TfxLaneMath.CodeFrom(preset.Name)
            : TfxLaneMath.NormaliseCode(code);
    }

    public static List<Preset> TfxPresets(IEnumerable<Preset> presets)
    {
        ArgumentNullException.ThrowIfNull(presets);
        // Null entries are skipped. Sorting ignores case, so "delay" and "Delay" sort together.
        return presets.Where(p => p is not null && p.IsTfx)
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
