namespace Selbevex.Core.Midi;

/// <summary>
/// Display names for <see cref="IMidiInput.Devices"/>: endpoint names repeat across hardware (several identical controllers, one unit's
/// programmable ports), and a saved device track stores the name — an ambiguous one would revive the wrong endpoint or none at all.
/// Names must be unique by construction, for every fresh scan.
/// </summary>
public static class MidiDeviceNames
{
    /// <summary>Names made unique within the list: first occurrence unchanged, each repeat <c>" #2"</c>, <c>" #3"</c>, … Surrounding whitespace trimmed; blank names become "MIDI input" with their position.</summary>
    public static List<string> MakeUnique(IReadOnlyList<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var used = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>(names.Count);
        for (var i = 0; i < names.Count; i++)
        {
            // Blank names take their 1-based position, so a blank third entry becomes "MIDI input
            // 3". That name is then counted like any other.
            var name = string.IsNullOrWhiteSpace(names[i]) ? "MIDI input " + (i + 1) : names[i].Trim();
            // Matching is ordinal, so names that differ only in case stay distinct and unsuffixed.
            var occurrence = counts.TryGetValue(name, out var previous) ? previous + 1 : 1;
            // A suffixed name may already stand in the list ("A", "A", "A #2"): count on past it.
            while (used.Contains(occurrence == 1 ? name : name + " #" + occurrence)) occurrence++;
            counts[name] = occurrence;
            var unique = occurrence == 1 ? name : name + " #" + occurrence;
            used.Add(unique);
            result.Add(unique);
        }
        return result;
    }
}
