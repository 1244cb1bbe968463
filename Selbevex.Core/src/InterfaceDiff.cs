namespace Selbevex.Core;

/// <summary>
/// Human-readable differences between two module interfaces.
///
/// When a hash moves, the user needs to be told *what* changed -- "the
/// module's interface changed" is not a message anyone can act on. This
/// reports two shapes: what is gone (those presets would lose data) and what
/// is new (those would silently fall back to defaults).
/// </summary>
public static class InterfaceDiff
{
    /// <summary>
    /// Describe how <paramref name="before"/>'s interface differs from
    /// <paramref name="after"/>'s, as short human-readable statements.
    /// <para>
    /// An empty list does not mean the hashes agree: not every difference
    /// that moves the hash is described here, so callers should still fall
    /// back to a generic message rather than report "no change".
    /// </para>
    /// </summary>
    public static List<string> Describe(
        ModuleDefinition before,
        ModuleDefinition after,
        IReadOnlyList<ModuleDefinition>? closure = null,
        int beforeVoices = 1,
        int afterVoices = 1
    ) => Describe(
        InterfaceHash.Surface(before, closure, beforeVoices),
        InterfaceHash.Surface(after, closure, afterVoices)
    );

    /// <summary>Describe the difference between two already-derived surfaces.</summary>
    public static List<string> Describe(ModuleInterface before, ModuleInterface after)
    {
        // Both surfaces are required; the overload taking definitions derives them first.
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var reasons = new List<string>();

        // Statements are added in a fixed order (kind, ports, controls, components, sub-devices,
        // embeds, editor, voices), so the same pair always gives the same list.
        if (before.Kind != after.Kind)
        {
            reasons.Add($"kind changed from {KindName(before.Kind)} to {KindName(after.Kind)}");
        }

        // ToDictionary throws if a surface holds two ports with the same id.
        var beforePorts = before.Ports.ToDictionary(p => p.Id);
        var afterPorts = after.Ports.ToDictionary(p => p.Id);

        foreach (var port in before.Ports)
        {
            if (!afterPorts.TryGetValue(port.Id, out var next))
            {
                // The name is taken from the old surface, since the port no longer exists.
                reasons.Add($"removed port `{port.Name}`");
            }
            else
            {
                if (!string.Equals(port.Name, next.Name, StringComparison.Ordinal))
                {
                    reasons.Add($"port `{port.Name}` renamed to `{next.Name}`");
                }
                if (port.Kind != next.Kind)
                {
                    // The new name is used, so a port that was renamed and retyped reads
                    // consistently after the rename statement.
                    reasons.Add($"port `{next.Name}` changed from {port.Kind} to {next.Kind}");
                }
            }
        }

        foreach (var port in after.Ports)
        {
            if (!beforePorts.ContainsKey(port.Id))
            {
                reasons.Add($"added port `{port.Name}` ({port.Kind})");
            }
        }

        // Keyed by slot + param: a slot's occupant can change, and two slots
        // can share a param id, so either one alone collides.
        var beforeParams = before.Params.ToDictionary(p => p.Slot + "|" + p.ParamId, StringComparer.Ordinal);
        // Ordinal comparison matches the ordinal sorting used when the surface was built.
        var afterParams = after.Params.ToDictionary(p => p.Slot + "|" + p.ParamId, StringComparer.Ordinal);

        foreach (var param in before.Params)
        {
            var key = param.Slot + "|" + param.ParamId;
            if (!afterParams.TryGetValue(key, out var next))
            {
                // The old label is used because the control is gone; changed ranges use the new
                // label.
                reasons.Add($"removed control `{param.Label}` on `{param.Slot}`");
            }
            else if (param.Range != next.Range)
            {
                reasons.Add($"control `{next.Label}` on `{param.Slot}` changed range from {param.Range} to {next.Range}");
            }
        }

        foreach (var param in after.Params)
        {
            var key = param.Slot + "|" + param.ParamId;
            if (!beforeParams.ContainsKey(key))
            {
                reasons.Add($"added control `{param.Label}` on `{param.Slot}`");
            }
        }

        // Slots can belong to a knob too, so a knob change is reported once,
        // as a knob change, not a second time as a component change.
        var paramSlots = new HashSet<string>(
            before.Params.Select(p => p.Slot).Concat(after.Params.Select(p => p.Slot)),
            StringComparer.Ordinal
        );
        // Sets give constant-time lookups; the loops still walk the lists so output follows the
        // surface order.
        var beforeSlots = new HashSet<string>(before.Slots, StringComparer.Ordinal);
        var afterSlots = new HashSet<string>(after.Slots, StringComparer.Ordinal);

        foreach (var slot in before.Slots)
        {
            // A slot that any control uses, before or after, is skipped here because the control
            // comparison already reports it.
            if (!afterSlots.Contains(slot) && !paramSlots.Contains(slot))
            {
                reasons.Add($"removed component `{slot}`");
            }
        }

        foreach (var slot in after.Slots)
        {
            if (!beforeSlots.Contains(slot) && !paramSlots.Contains(slot))
            {
                reasons.Add($"added component `{slot}`");
            }
        }

        var beforeSubs = new HashSet<string>(before.SubDeviceSlots, StringComparer.Ordinal);
        var afterSubs = new HashSet<string>(after.SubDeviceSlots, StringComparer.Ordinal);

        foreach (var slot in before.SubDeviceSlots)
        {
            if (!afterSubs.Contains(slot))
            {
                reasons.Add($"removed sub-device `{slot}`");
            }
        }

        foreach (var slot in after.SubDeviceSlots)
        {
            if (!beforeSubs.Contains(slot))
            {
                reasons.Add($"added sub-device `{slot}`");
            }
        }

        // Embeds that were only added or only removed are not reported; only a hash change on a
        // slot present in both surfaces is.
        var beforeEmbeds = before.Embedded.ToDictionary(e => e.Key, e => e.Value, StringComparer.Ordinal);

        foreach (var embed in after.Embedded)
        {
            if (beforeEmbeds.TryGetValue(embed.Key, out var previous)
                && !string.Equals(previous, embed.Value, StringComparison.Ordinal))
            {
                reasons.Add($"embedded module on `{embed.Key}` changed its interface");
            }
        }

        if (before.PatternEditor != after.PatternEditor)
        {
            reasons.Add($"pattern editor changed from {before.PatternEditor} to {after.PatternEditor}");
        }

        if (before.MaxVoices != after.MaxVoices)
        {
            reasons.Add($"voices changed from {before.MaxVoices} to {after.MaxVoices}");
        }

        return reasons;
    }

    private static string KindName(ChainDeviceKind kind) =>
        kind == ChainDeviceKind.Effect ? "effect" : "generator";
}
