namespace Selbevex.Core;

/// <summary>
/// Identity bridge for the 4-Tap Echo. A saved device or preset built from the legacy
/// 18-module rack ("shape.math.mul+…+util.buffer×8") is upgraded to the user definition id.
/// A rack whose key differs from the legacy key (apart from modulation processors) is left alone.
/// </summary>
public static class FourTapEchoIdentity
{
    public static readonly System.Guid DefinitionId = System.Guid.Parse("40174a90-1000-4000-8000-000000000001");
    /// <summary>
    /// The N format writes the Guid as 32 hex digits with no hyphens, so the id reads "user."
    /// followed by those digits.
    /// </summary>
    public static readonly string TargetTypeId = $"user.{DefinitionId:N}";

    public const string LegacyTargetTypeId = "shape.math.mul+math.mul+math.mul+math.mul+math.mul+math.mul+math.mul+math.mul+math.mul+math.mul"
                                           + "+util.buffer+util.buffer+util.buffer+util.buffer+util.buffer+util.buffer+util.buffer+util.buffer";

    private const string DialTypeId = "ctl.dial";

    /// <summary>The six dial (ctl.dial) component names, in rack order.</summary>
    private static readonly string[] DialNames =
        { "Time", "Feedback", "Tap 1", "Tap 2", "Tap 3", "Tap 4" };

    /// <summary>Modulation-processor type ids ignored when keying on-disk slots.</summary>
    private static readonly System.Collections.Generic.HashSet<string> ModulationTypeIds
        = new(System.StringComparer.Ordinal)
        {
            "mod.amount", "mod.lfo", "env.adsr", "mod.follower", "mod.pitchtrack"
        };

    /// <summary>True for a device containing exactly the legacy 18-module rack plus its 6 dials, unstamped.</summary>
    public static bool IsLegacyDevice(ChainDevice? device)
    {
        // A device that is already stamped or has a Ref never counts as legacy, so running
        // StampSong twice stamps nothing the second time.
        if (device is null || device.SourceDefinitionId is not null || device.Ref is not null) return false;
        // Modulation processors are filtered out before comparing, so a legacy rack with added
        // mods still matches.
        if (!string.Equals(StructuralKeyWithoutModulation(device.Components), LegacyTargetTypeId, System.StringComparison.Ordinal))
            return false;
        // Each of the six dials must exist with type ctl.dial and that exact, case-sensitive name.
        foreach (var dial in DialNames)
        {
            if (!device.Components.Exists(c =>
                    string.Equals(c.ModuleTypeId, DialTypeId, System.StringComparison.Ordinal)
                    && string.Equals(c.Name, dial, System.StringComparison.Ordinal)))
                return false;
        }
        return true;
    }

    /// <summary>True if <paramref name="key"/> is the legacy target id (legacy rack plus optional
    /// modulation processors), allowing a legacy 4-Tap with added mods to resolve and
    /// carry its mod sources across the upgrade.</summary>
    public static bool IsLegacyTargetTypeId(string? key)
    {
        // Without the "shape." prefix the slice below would cut the wrong characters, so such keys
        // are rejected first.
        if (string.IsNullOrEmpty(key) || !key.StartsWith("shape.", System.StringComparison.Ordinal)) return false;
        if (string.Equals(key, LegacyTargetTypeId, System.StringComparison.Ordinal)) return true;
        // Strip any modulation components (mirrors StructuralKeyWithoutModulation) so a legacy 4-Tap with
        // added mods still resolves and its mod sources survive the upgrade.
        var kept = new System.Collections.Generic.List<string>();
        // Order is kept while mod parts are dropped, so "shape.<legacy parts>+mod.lfo" reduces to
        // the exact legacy key.
        foreach (var part in key["shape.".Length..].Split('+'))
            if (!ModulationTypeIds.Contains(part)) kept.Add(part);
        return string.Equals("shape." + string.Join("+", kept), LegacyTargetTypeId, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// The structural key of the components, with modulation processors filtered out first.
    /// </summary>
    private static string StructuralKeyWithoutModulation(System.Collections.Generic.IReadOnlyList<ModuleInstance> components)
    {
        var kept = new System.Collections.Generic.List<ModuleInstance>(components.Count);
        foreach (var c in components)
            if (!ModulationTypeIds.Contains(c.ModuleTypeId)) kept.Add(c);
        return PresetMath.StructuralFallbackTypeId(kept);
    }

    /// <summary>Stamps every legacy device in the song, nested ones included, with the user definition id. Returns the stamp count.</summary>
    public static int StampSong(Song? song)
    {
        if (song is null) return 0;
        int stamped = 0;
        void Visit(ChainDevice device)
        {
            if (IsLegacyDevice(device))
            {
                device.SourceDefinitionId = DefinitionId;
                stamped++;
            }
            // Recursion continues into a stamped device, so nested legacy devices are stamped and
            // counted too.
            foreach (var m in device.Components) foreach (var nested in m.Chain) Visit(nested);
            foreach (var sub in device.SubDevices) Visit(sub);
        }
        foreach (var ch in song.Channels)
            foreach (var d in ch.Chain) Visit(d);
        return stamped;
    }

    /// <summary>Rewrite slot paths referencing the legacy key.</summary>
    public static string RekeySlotPath(string? path)
    {
        // Paths without the legacy key come back unchanged. A null path comes back as "".
        if (string.IsNullOrEmpty(path) || !path.Contains(LegacyTargetTypeId, System.StringComparison.Ordinal)) return path ?? "";
        // Only whole segments are rewritten: either exactly the key, or the key followed by "#"
        // and a suffix, which is kept. For example "a/<legacy>#2" becomes "a/user.<N>#2".
        var segs = path.Split('/');
        for (int i = 0; i < segs.Length; i++)
        {
            if (string.Equals(segs[i], LegacyTargetTypeId, System.StringComparison.Ordinal)) segs[i] = TargetTypeId;
            else if (segs[i].StartsWith(LegacyTargetTypeId + "#", System.StringComparison.Ordinal))
                segs[i] = TargetTypeId + segs[i][LegacyTargetTypeId.Length..];
        }
        return string.Join('/', segs);
    }

    /// <summary>The legacy→user preset rekey. Returns whether anything changed.</summary>
    public static bool RekeyPreset(Preset? preset)
    {
        if (preset is null) return false;
        bool changed = false;
        // A key with mods is replaced by the plain new id, so its mod parts are not kept in
        // TargetTypeId.
        if (IsLegacyTargetTypeId(preset.TargetTypeId)) { preset.TargetTypeId = TargetTypeId; changed = true; }
        changed |= RekeyKeys(preset.Values);
        changed |= RekeyKeys(preset.ComponentState);
        foreach (var dev in preset.Devices)
        {
            var newSlot = RekeySlotPath(dev.Slot);
            if (!string.Equals(newSlot, dev.Slot, System.StringComparison.Ordinal)) { dev.Slot = newSlot; changed = true; }
            // Only an exact, case-sensitive "4-tap echo" name with an empty definition id is
            // stamped.
            if (dev.SourceDefinitionId == System.Guid.Empty && string.Equals(dev.Name, "4-tap echo", System.StringComparison.Ordinal))
            { dev.SourceDefinitionId = DefinitionId; changed = true; }
        }
        foreach (var route in preset.Modulation)
        {
            var newSlot = RekeySlotPath(route.DestinationSlot);
            if (!string.Equals(newSlot, route.DestinationSlot, System.StringComparison.Ordinal)) { route.DestinationSlot = newSlot; changed = true; }
        }
        return changed;
    }

    private static bool RekeyKeys<T>(System.Collections.Generic.Dictionary<string, T> map)
    {
        // Keys are collected first because changing a Dictionary while enumerating it throws.
        System.Collections.Generic.List<string>? stale = null;
        foreach (var key in map.Keys)
            if (!string.Equals(RekeySlotPath(key), key, System.StringComparison.Ordinal))
                (stale ??= new()).Add(key);
        if (stale is null) return false;
        foreach (var key in stale)
        {
            var newKey = RekeySlotPath(key);
            var value = map[key];
            map.Remove(key);
            // If the new key already exists, its value wins and the legacy value is dropped. The
            // call still reports a change, because the old key was removed.
            map.TryAdd(newKey, value);
        }
        return true;
    }

    /// <summary>The layout-file rekey: moves one legacy layout (a user-edited one preferred) to the
    /// new key unless a layout already has it, and rekeys every element's slot paths.</summary>
    public static bool RekeyLayouts(System.Collections.Generic.IList<ModuleUiLayout>? layouts)
    {
        if (layouts is null) return false;
        bool changed = false;
        var hasNew = false;
        ModuleUiLayout? legacy = null, legacyAlt = null;
        foreach (var lay in layouts)
        {
            if (string.Equals(lay.TargetTypeId, TargetTypeId, System.StringComparison.Ordinal)) hasNew = true;
            else if (string.Equals(lay.TargetTypeId, LegacyTargetTypeId, System.StringComparison.Ordinal)) legacy = lay;
            else if (IsLegacyTargetTypeId(lay.TargetTypeId)) { if (legacyAlt is null || lay.UserEdited || !legacyAlt.UserEdited) legacyAlt = lay; }
        }
        // Priority is: edited exact key, then edited mod variant, then exact key, then mod
        // variant. Only this one layout is renamed.
        var keep = legacy is not null && legacy.UserEdited ? legacy
                 : (legacyAlt is not null && legacyAlt.UserEdited ? legacyAlt : legacy ?? legacyAlt);
        // A layout that already has the new key blocks the move, so two layouts never end up
        // sharing it. Element slots below are rekeyed either way.
        if (!hasNew && keep is not null) { keep.TargetTypeId = TargetTypeId; changed = true; }
        foreach (var lay in layouts) changed |= RekeyElements(lay.Elements);
        return changed;
    }

    private static bool RekeyElements(System.Collections.Generic.List<UiElementSpec> elements)
    {
        bool changed = false;
        foreach (var el in elements)
        {
            var newSlot = RekeySlotPath(el.ComponentSlot);
            if (!string.Equals(newSlot, el.ComponentSlot, System.StringComparison.Ordinal)) { el.ComponentSlot = newSlot; changed = true; }
            foreach (var target in el.Targets)
            {
                var newTarget = RekeySlotPath(target.ComponentSlot);
                if (!string.Equals(newTarget, target.ComponentSlot, System.StringComparison.Ordinal)) { target.ComponentSlot = newTarget; changed = true; }
            }
            changed |= RekeyElements(el.Children);
        }
        return changed;
    }
}
