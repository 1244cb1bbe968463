namespace Selbevex.Core;

/// <summary>
/// Editor-side row/lane arithmetic and stack ordering: control-row sizing, ctl.* driving an
/// effect's slider, chain order.
/// </summary>
public static class StackMath
{
    /// <summary>
    /// A ctl.* module drives <b>controls</b>, not audio — the wires under it are its
    /// destinations, not a signal chain.
    /// </summary>
    public const string ControlTypePrefix = "ctl.";

    public static bool IsControlType(string typeId) => typeId.StartsWith(ControlTypePrefix, StringComparison.Ordinal);
    public const int MaxRowHeight = 240;
    public const int MinLaneRowHeight = 18;
    public const int MaxLaneRowHeight = 120;

    /// <summary>
    /// Audio-chain modules in signal-flow order (producers first), with ctl.* control modules
    /// excluded. Among modules equally ready, the leftmost comes first.
    /// </summary>
    public static List<ModuleInstance> OrderChain(IReadOnlyList<ModuleInstance> modules, IReadOnlyList<Wire> wires)
    {
        var result = new List<ModuleInstance>();
        var remaining = new List<ModuleInstance>();
        // Control modules never enter the chain, and wires from them never block since their ids
        // are not in remainingIds.
        foreach (var m in modules) if (!IsControlType(m.ModuleTypeId)) remaining.Add(m);
        var remainingIds = new HashSet<Guid>();
        foreach (var m in remaining) remainingIds.Add(m.Id);
        while (remaining.Count > 0)
        {
            ModuleInstance? best = null;
            var bestIndex = -1;
            var bestReady = false;
            for (var i = 0; i < remaining.Count; i++)
            {
                var m = remaining[i];
                var ready = true;
                foreach (var w in wires)
                {
                    // Only wires from modules still unplaced count, so a producer already emitted
                    // no longer blocks its consumer; self-wires are ignored.
                    if (w.ToModuleId == m.Id && w.FromModuleId is { } f && f != m.Id && remainingIds.Contains(f))
                    {
                        ready = false;
                        break;
                    }
                }
                // A ready module always beats an unready one; between two of equal readiness the
                // smaller EditorX wins.
                if (best == null
                    || (ready && !bestReady)
                    || (ready == bestReady && TiesBefore(m, best)))
                {
                    best = m;
                    bestIndex = i;
                    bestReady = ready;
                }
            }
            // If nothing is ready because of a cycle, the leftmost blocked module is taken anyway,
            // so the loop always ends and every audio module appears once.
            result.Add(best!);
            remaining.RemoveAt(bestIndex);
            remainingIds.Remove(best!.Id);
        }
        return result;
    }

    private static bool TiesBefore(ModuleInstance a, ModuleInstance b) => a.EditorX < b.EditorX;

    /// <summary>
    /// Maps each ctl.* module to the audio module it is attached to: the first non-control
    /// target of one of its outgoing wires, or null if there is none.
    /// </summary>
    public static Dictionary<Guid, Guid?> AttachControls(IReadOnlyList<ModuleInstance> modules, IReadOnlyList<Wire> wires)
    {
        var byId = new Dictionary<Guid, ModuleInstance>();
        // Later duplicates of an id overwrite earlier ones in this lookup.
        foreach (var m in modules) byId[m.Id] = m;
        var result = new Dictionary<Guid, Guid?>();
        foreach (var m in modules)
        {
            if (!IsControlType(m.ModuleTypeId)) continue;
            Guid? attached = null;
            foreach (var w in wires)
            {
                // Wires to unknown ids or to other control modules are skipped, so a control
                // chained to a control stays unattached.
                if (w.FromModuleId == m.Id && w.ToModuleId is { } target && byId.TryGetValue(target, out var tm) && !IsControlType(tm.ModuleTypeId))
                {
                    attached = target;
                    break;
                }
            }
            // Every control module gets an entry, null when no audio target is found.
            result[m.Id] = attached;
        }
        return result;
    }

    /// <summary>
    /// The ctl-lane that drives the given port: the ctl.* module wired into the port,
    /// or null if a regular module (or nothing at all) is wired there.
    /// </summary>
    public static ModuleInstance? ControlDriving(Guid moduleId, string portId, IReadOnlyList<ModuleInstance> modules, IReadOnlyList<Wire> wires)
    {
        foreach (var w in wires)
        {
            // Port ids compare ordinally, so case must match exactly.
            if (w.ToModuleId != moduleId || !string.Equals(w.ToPortId, portId, StringComparison.Ordinal)) continue;
            if (w.FromModuleId is not { } srcId) continue;
            foreach (var m in modules)
            {
                // Returns the first control source found in wire order; a regular source is passed
                // over and the search goes on.
                if (m.Id == srcId && IsControlType(m.ModuleTypeId)) return m;
            }
        }
        return null;
    }

    /// <summary>
    /// Whether *anything* is wired into the port, ctl.* driver or regular module.
    /// </summary>
    public static bool PortIsWired(Guid moduleId, string portId, IReadOnlyList<Wire> wires)
    {
        foreach (var w in wires)
        {
            if (w.ToModuleId == moduleId && string.Equals(w.ToPortId, portId, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>Per-lane height from the space left after chrome rows; fills when the device is tall enough, never below min.</summary>
    public static int ComputeRowHeight(float availableHeight, int channelCount, int defaultHeight = 64, int minHeight = 40)
    {
        // With no channels or no space the default is used, avoiding a divide by zero.
        if (channelCount <= 0 || availableHeight <= 0) return defaultHeight;
        // Clamped so rows never grow past the default even when space is ample; if minHeight
        // exceeds defaultHeight, Math.Clamp throws.
        return Math.Clamp((int)(availableHeight / channelCount), minHeight, defaultHeight);
    }

    /// <summary>Same fill rule for one section's stack, with that section's fixed rows pulled off the budget first.</summary>
    public static int ComputeFlexRowHeight(float availableHeight, int flexCount, float fixedHeight, int defaultHeight = 64, int minHeight = 40)
        => ComputeRowHeight(availableHeight - fixedHeight, flexCount, defaultHeight, minHeight);

    /// <summary>
    /// Rounds to the nearest pixel before clamping, so 39.6 becomes 40.
    /// </summary>
    public static int ClampRowHeight(float desired, int minHeight = 40, int maxHeight = 240) => Math.Clamp((int)MathF.Round(desired), minHeight, maxHeight);
    public static int ClampLaneRowHeight(float desired) => Math.Clamp((int)MathF.Round(desired), MinLaneRowHeight, MaxLaneRowHeight);
}
