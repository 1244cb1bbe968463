using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace Selbevex.Core;

/// <summary>
/// Stable identity hashing.
/// </summary>
///
/// <remarks>
/// <para>
/// This is what decides whether a saved preset survives a module edit: only
/// the parts of a module that decide how a preset is read go into the hash,
/// so an unrelated edit leaves it unchanged.
/// </para>
///
/// <para>
/// <see cref="Canonical"/> and <see cref="Hash"/> are exposed separately so
/// that the canonical form can be tested on its own.
/// </para>
/// </remarks>
public static class InterfaceHash
{
    /// <summary>The surface's SHA-256 as lowercase hex, computed live.</summary>
    public static string Compute(
        ModuleDefinition definition,
        IReadOnlyList<ModuleDefinition>? closure = null,
        int maxVoices = 1
    ) => Hash(Surface(definition, closure, maxVoices));

    /// <summary>
    /// Canonicalise and hash a surface. Order-independent: the same surface
    /// always produces the same hash regardless of how it was assembled.
    /// </summary>
    public static string Hash(ModuleInterface surface)
    {
        // A null surface fails here rather than inside Canonical.
        ArgumentNullException.ThrowIfNull(surface);
        var canonical = Canonical(surface);
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        // Lowercase hex of the 32-byte digest, so always 64 characters; stored hashes compare
        // against this exact form.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>Derive the surface from a module's stored components.</summary>
    public static ModuleInterface Surface(
        ModuleDefinition definition,
        IReadOnlyList<ModuleDefinition>? closure = null,
        int maxVoices = 1
    )
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Each top-level call starts with an empty visiting set, so cycle detection only spans one
        // derivation.
        return Surface(definition, closure, maxVoices, new HashSet<Guid>());
    }

    private static ModuleInterface Surface(
        ModuleDefinition definition,
        IReadOnlyList<ModuleDefinition>? closure,
        int maxVoices,
        HashSet<Guid> visiting
    )
    {
        // The kind is decided by the wires alone; components and ports play no part in it.
        var kind = ReadsAudioInputBank(definition.Wires) ? ChainDeviceKind.Effect : ChainDeviceKind.Generator;

        // Ports are sorted by id so their stored order never moves the hash.
        var ports = definition.CustomPorts
            .Select(p => new InterfacePort(p.Id, p.Name ?? "", p.IsInput, p.IsAudio))
            .OrderBy(p => p.Id)
            .ToList();

        // Reuse the ChainDevice walkers through a lightweight view.
        var holder = new ChainDevice
        {
            Id = definition.Id,
            Components = definition.Components,
            Wires = definition.Wires,
            SubDevices = definition.SubDevices,
            CustomPorts = definition.CustomPorts,
        };

        var slots = new List<string>();
        var genericParams = new List<InterfaceParam>();
        var embedded = new List<KeyValuePair<string, string>>();

        // The id stays in visiting only while its own slots are walked, so a module that embeds
        // itself, directly or through others, is marked rather than recursed into forever.
        visiting.Add(definition.Id);
        foreach (var slotted in PresetMath.WalkSlots(holder))
        {
            var component = slotted.Component;
            // Placeholders are skipped entirely: an empty sub-device slot adds neither a slot line
            // nor a control.
            if (IsPlaceholder(component))
            {
                continue;
            }

            slots.Add(slotted.SlotPath);

            // Each control contributes one param with the fixed id "value"; its label falls back
            // to the slot path when the name is blank.
            if (StackMath.IsControlType(component.ModuleTypeId))
            {
                genericParams.Add(new InterfaceParam(
                    Slot: slotted.SlotPath,
                    ParamId: "value",
                    Min: component.DisplayMin,
                    Max: component.DisplayMax,
                    Choices: component.DisplayChoices?.Count ?? 0,
                    Label: string.IsNullOrWhiteSpace(component.Name) ? slotted.SlotPath : component.Name
                ));
            }
            else if (TryFindNested(component.ModuleTypeId, closure, out var nested))
            {
                // Nested modules are always hashed with one voice, whatever maxVoices the outer
                // call got. A revisited id yields the literal "cycle" instead of a hash.
                var nestedHash = visiting.Contains(nested.Id)
                    ? "cycle"
                    : Hash(Surface(nested, closure, 1, visiting));

                // Keyed by the embedding slot, so reordering two nested
                // modules of the same kind still changes the hash.
                embedded.Add(new KeyValuePair<string, string>(slotted.SlotPath, nestedHash));
            }
        }
        // Removed after the walk so a sibling slot holding the same nested module is still hashed
        // normally.
        visiting.Remove(definition.Id);

        // Ordinal sorting keeps the canonical form independent of the walk order and of the
        // current culture.
        slots.Sort(StringComparer.Ordinal);
        genericParams.Sort(static (a, b) => string.CompareOrdinal(a.Slot, b.Slot));
        embedded.Sort(static (a, b) => string.CompareOrdinal(a.Key, b.Key));

        // Only the slot names of sub-devices are kept, sorted ordinally.
        var subSlots = PresetMath.SubDeviceSlots(definition.SubDevices)
            .Values
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToList();

        // A voice count of zero or below is stored as 1, so 0, -3 and 1 all hash the same.
        return new ModuleInterface(
            Kind: kind,
            Ports: ports,
            Params: genericParams,
            Slots: slots,
            SubDeviceSlots: subSlots,
            Embedded: embedded,
            PatternEditor: definition.PatternEditor,
            MaxVoices: Math.Max(1, maxVoices)
        );
    }

    /// <summary>
    /// The canonical string the hash is taken over.
    ///
    /// One line per surface element, prefixed by its kind so the same string
    /// cannot hash as a different element. Kept as its own method so tests
    /// can pin it: if this ever changes, every saved preset changes with it.
    /// </summary>
    public static string Canonical(ModuleInterface surface)
    {
        var lines = new StringBuilder();

        // Any kind other than Effect is written as "generator", matching how the kind was derived.
        lines.Append("kind=").Append(surface.Kind == ChainDeviceKind.Effect ? "effect" : "generator").Append('\n');
        // The editor is written as its numeric value, so renumbering that enum changes every hash.
        lines.Append("editor=").Append((int)surface.PatternEditor).Append('\n');
        lines.Append("voices=").Append(surface.MaxVoices).Append('\n');

        foreach (var port in surface.Ports)
        {
            // Ids are written in "N" form (32 hex digits, no dashes) and fields are joined with
            // '|'.
            lines.Append("port=").Append(port.Id.ToString("N")).Append('|').Append(port.Name).Append('|').Append(port.Kind).Append('\n');
        }

        foreach (var slot in surface.Slots)
        {
            lines.Append("slot=").Append(slot).Append('\n');
        }

        // Params are emitted after slots, so a control's slot appears on both a slot= and a ctl=
        // line.
        foreach (var param in surface.Params)
        {
            // Label is excluded: renaming a control must not orphan saved values.
            lines.Append("ctl=").Append(param.Slot).Append('|').Append(param.ParamId).Append('|').Append(param.Range).Append('\n');
        }

        foreach (var subSlot in surface.SubDeviceSlots)
        {
            lines.Append("sub=").Append(subSlot).Append('\n');
        }

        // Only the nested module's hash goes in, so any change to it moves this hash as well.
        foreach (var embed in surface.Embedded)
        {
            lines.Append("embed=").Append(embed.Key).Append('|').Append(embed.Value).Append('\n');
        }

        return lines.ToString();
    }

    /// <summary>
    /// Whether a module reads the per-voice audio bank.
    ///
    /// Loose wires from the audio-input bank are the only thing that
    /// makes a custom module an effect rather than a generator.
    /// </summary>
    private static bool ReadsAudioInputBank(IReadOnlyList<Wire> wires)
    {
        foreach (var wire in wires)
        {
            // A wire with no source module comes from the bank; only the inL and inR ports count.
            if (wire.FromModuleId is null && (wire.FromPortId == "inL" || wire.FromPortId == "inR"))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True for a component that is just the placeholder a sub-device slot
    /// holds, rather than a real module. A freshly added slot's occupant is
    /// one whose ModuleTypeId is literally its own id; a module component
    /// that references itself would be nonsense, so this is unambiguous.
    /// </summary>
    private static bool IsPlaceholder(ModuleInstance component) =>
        component.ModuleTypeId.StartsWith("user.", StringComparison.Ordinal)
        && Guid.TryParse(component.ModuleTypeId.AsSpan("user.".Length), out var parsed)
        && parsed == component.Id;

    private static bool TryFindNested(
        string moduleTypeId,
        IReadOnlyList<ModuleDefinition>? closure,
        [NotNullWhen(true)] out ModuleDefinition? nested
    )
    {
        nested = null;
        // Without a closure no nested module is ever found, and the component counts only as a
        // plain slot.
        if (closure is null || !moduleTypeId.StartsWith("user.", StringComparison.Ordinal))
        {
            return false;
        }

        if (!Guid.TryParse(moduleTypeId.AsSpan("user.".Length), out var id))
        {
            return false;
        }

        // The first module in the closure with a matching id wins.
        foreach (var candidate in closure)
        {
            if (candidate.Id == id)
            {
                nested = candidate;
                return true;
            }
        }
        return false;
    }
}
