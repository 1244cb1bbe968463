/*
 * Translates a legacy trigger-effect id and its integer parameter into the shape of a native
 * effect slot: a module type id, a display name, a short code and named float parameters. `For`
 * picks the shape with one switch and builds most cases through `Make`, sometimes by way of the
 * `Pitch`, `Ramp` and `SharedBuffer` helpers. `CreateSlot` turns that shape into a `TfxSlot`. Ids
 * with no case give null from both public methods.
 */
namespace Selbevex.Audio;

/// <summary>Pure mapping from preserved triggerfx effect ids to native TfxSlot shapes.</summary>
public static class LegacyTriggerFxSlots
{
    /// <summary>
    /// Traced cases: id 0 with param 3 gives `Pitch(-3)`, "Tune Down 3". For id 3 with param 120
    /// and songBpm 100, ratio is 100/120 ≈ 0.833, or 1.2 when timeStretch is set; it is 1 if param
    /// ≤ 0 or songBpm ≤ 0. Ids 15–18 give source 0–3, named "Segment 1"–"Segment 4". Ids 20–22 give
    /// sources 0.5, 1.5 and 2.5. The Trance code clamps param, so 12 gives "TRN9".
    /// </summary>
    public static Mapping? For(int effectId, int param, float songBpm = 0f, bool timeStretch = false) => effectId switch
    {
        0 => Pitch(-param),
        1 => Pitch(param),
        3 => Make("nrt.pitch", $"Native Pitch {param}", "NATV",
            ("ratio", param > 0 && songBpm > 0f ? (timeStretch ? param / songBpm : songBpm / param) : 1f)),
        10 => Make("nrt.retrigger", "Retrigger x2", "RT2", ("param", 2f)),
        11 => Make("nrt.retrigger", "Retrigger x4", "RT4", ("param", 4f)),
        >= 15 and <= 18 => Make("nrt.segment", $"Segment {effectId - 14}", $"SEG{effectId - 14}",
            ("source", effectId - 15), ("anchor", 1f), ("dry", 1f)),
        19 => Make("nrt.retrigger", "Retrigger x8", "RT8", ("param", 8f)),
        >= 20 and <= 22 => Make("nrt.segment", $"Shift Segment {effectId - 19}", $"SS{effectId - 19}",
            ("source", effectId - 20 + 0.5f), ("anchor", 1f), ("dry", 1f), ("grid4", 1f)),
        12 => Make("nrt.stretch", "Stretch", "STR", ("param", 8f)),
        13 => Make("nrt.shuffle", "Shuffle 1", "SH1", ("param", 0f)),
        14 => Make("nrt.shuffle", "Shuffle 2", "SH2", ("param", 1f)),
        23 => Make("nrt.segment", "Shift Segment 4", "SS4",
            ("source", 3.5f), ("anchor", 1f), ("dry", 1f), ("grid4", 1f), ("wrap", 1f)),
        40 => Make("nrt.stop", "Tape Stop", "STOP", SharedBuffer(false)),
        41 => Ramp(TfxSampleEffects.RampCurve.Slow, "Slow", "SLOW", SharedBuffer(false)),
        42 => Ramp(TfxSampleEffects.RampCurve.On, "Spin Up", "ON", SharedBuffer(true)),
        43 => Ramp(TfxSampleEffects.RampCurve.Wiki, "Wiki", "WIKI", ("anchor", 1f), ("dry", 1f)),
        44 => Ramp(TfxSampleEffects.RampCurve.Forward, "Forward", "FWD", SharedBuffer(false)),
        45 => Make("nrt.double", "Double Up", "DBL", ("dry", 1f)),
        46 => Make("nrt.half", "Double Down 1", "DD1", ("dry", 1f)),
        47 => Make("nrt.half", "Double Down 2", "DD2", ("source", 0.5f), ("dry", 1f)),
        48 => Make("nrt.reverse", "Reverse", "REV"),
        60 => Make("nrt.mute", "Cut", "CUT"),
        61 => Make("nrt.gate", $"Trance {param}", $"TRN{Math.Clamp(param, 0, 9)}", ("param", param)),
        80 => Make("nrt.inplace", param switch { 1 => "Sample Flanger", 2 => "Sample Chorus", _ => "Sample Clipper" },
            param switch { 1 => "SFLN", 2 => "SCHO", _ => "SCLP" }, ("param", param)),
        _ => null
    };

    /// <summary>Create a native TfxSlot from the resolved mapping.</summary>
    public static Selbevex.Core.TfxSlot? CreateSlot(int effectId, int param, float songBpm = 0f, bool timeStretch = false)
    {
        // Uses the same mapping `For` returns, so both methods agree on which ids are known.
        var mapping = For(effectId, param, songBpm, timeStretch);
        if (mapping is null) return null;
        // The code was already normalised in `Make`; here it passes through `NormaliseCode` a
        // second time.
        var slot = new Selbevex.Core.TfxSlot { ModuleTypeId = mapping.ModuleTypeId, PresetName = mapping.Name,
            Code = Selbevex.Core.TfxLaneMath.NormaliseCode(mapping.Code) };
        // Copies each parameter by key, so a key already in the slot's Params takes the mapping's
        // value.
        foreach (var p in mapping.Params) slot.Params[p.Key] = p.Value;
        return slot;
    }

    /// <summary>
    /// Zero counts as up: 0 gives "Tune Up 0" and "TU0", while -5 gives "Tune Down 5", "TD5" with
    /// param -5.
    /// </summary>
    private static Mapping Pitch(int semitones) => Make("nrt.pitch",
        semitones >= 0 ? $"Tune Up {semitones}" : $"Tune Down {-semitones}",
        (semitones >= 0 ? "TU" : "TD") + Math.Abs(semitones), ("param", semitones));

    private static Mapping Ramp(TfxSampleEffects.RampCurve curve, string name, string code, params (string Name, float Value)[] values)
    {
        // The curve's enum value is stored as the first "param" entry; a later "param" in values
        // would replace it in `Make`.
        var list = new List<(string, float)> { ("param", (int)curve) };
        list.AddRange(values);
        return Make("nrt.ramp", name, code, list.ToArray());
    }

    /// <summary>
    /// The flip flag adds a fourth "flip" key to the anchor, dry and seed keys.
    /// </summary>
    private static (string Name, float Value)[] SharedBuffer(bool flip) => flip
        ? [("anchor", 1f), ("dry", 1f), ("seed", 1f), ("flip", 1f)]
        : [("anchor", 1f), ("dry", 1f), ("seed", 1f)];

    private static Mapping Make(string moduleTypeId, string name, string code, params (string Name, float Value)[] values)
    {
        // Keys are case-sensitive; if a name repeats, its last value wins.
        var map = new Dictionary<string, float>(StringComparer.Ordinal);
        foreach (var (n, v) in values) map[n] = v;
        return new Mapping(moduleTypeId, name, Selbevex.Core.TfxLaneMath.NormaliseCode(code), map);
    }

    /// <summary>The native slot shape the preserved effect id resolves to.</summary>
    public sealed record Mapping(string ModuleTypeId, string Name, string Code,
        IReadOnlyDictionary<string, float> Params);
}
