using System.Globalization;
using System.Text;

namespace Selbevex.Core.Midi;

/// <summary>The set of controller bindings in use.</summary>
public sealed class MidiLearnMap
{
    private readonly List<MidiMapping> mappings = [];

    /// <summary>Every binding, in the order they were made.</summary>
    public IReadOnlyList<MidiMapping> Mappings => mappings;

    /// <summary>Binds a mapping, replacing whatever was already on that
    /// parameter or that controller and channel - only one knob per
    /// parameter, and only one parameter per knob, so the panel stays self
    /// explanatory.</summary>
    public void Bind(MidiMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(mapping);
        // Channels are compared exactly, so an AnyChannel binding and a channel-specific one on
        // the same CC can both stay. Matching then yields both.
        mappings.RemoveAll(m =>
            m.SameTarget(mapping.ModuleInstanceId, mapping.ParamId) ||
            (m.Controller == mapping.Controller && m.Channel == mapping.Channel));
        // Appending keeps Mappings in the order bindings were made, and Serialize writes them in
        // that order.
        mappings.Add(mapping);
    }

    /// <summary>Removes the binding on a parameter, if it has one.</summary>
    /// <returns>False when there wasn't one.</returns>
    public bool Forget(Guid moduleInstanceId, string paramId) =>
        mappings.RemoveAll(m => m.SameTarget(moduleInstanceId, paramId)) > 0;

    /// <summary>Forgets everything.</summary>
    public void Clear() => mappings.Clear();

    /// <summary>The binding on a parameter, if it has one.</summary>
    public MidiMapping? For(Guid moduleInstanceId, string paramId) =>
        mappings.Find(m => m.SameTarget(moduleInstanceId, paramId));

    /// <summary>Every binding that listens to an incoming CC.</summary>
    public IEnumerable<MidiMapping> Matching(int channel, int controller)
    {
        // This runs lazily. Binding or forgetting while a caller is still iterating makes the list
        // throw.
        foreach (MidiMapping mapping in mappings)
            if (mapping.Matches(channel, controller)) yield return mapping;
    }

    /// <summary>The map in a stable plain-text form: one
    /// <c>Controller|Channel|ModuleInstanceId|ParamId|Min|Max|Stepped|Label</c>
    /// line per binding, bindings in the order they were made.</summary>
    public string Serialize()
    {
        StringBuilder text = new();
        // Invariant culture and "R" let Parse restore Min and Max exactly in any locale. Every
        // line, the last included, ends in '\n'.
        foreach (MidiMapping mapping in mappings)
            text.Append(mapping.Controller.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(mapping.Channel.ToString(CultureInfo.InvariantCulture)).Append('|')
                .Append(mapping.ModuleInstanceId.ToString("D")).Append('|')
                .Append(Clean(mapping.ParamId)).Append('|')
                .Append(mapping.Min.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(mapping.Max.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(mapping.Stepped ? '1' : '0').Append('|')
                .Append(Clean(mapping.Label)).Append('\n');
        return text.ToString();
    }

    /// <summary>Rebuilds a map from its saved form. Lines that fail to parse
    /// are skipped, not fatal - part of a map is worth more than nothing.
    /// </summary>
    public static MidiLearnMap Parse(string text)
    {
        MidiLearnMap map = new();
        if (string.IsNullOrEmpty(text)) return map;

        // The trailing '\n' leaves an empty last piece, which the field count below rejects.
        foreach (string line in text.Split('\n'))
        {
            // Trimming '\r' accepts files saved with Windows line endings.
            string[] parts = line.TrimEnd('\r').Split('|');
            // A line needs exactly eight fields. Clean removed '|' from saved text, so a
            // well-formed line never has more.
            if (parts.Length != 8) continue;
            if (!int.TryParse(parts[0], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int controller)) continue;
            if (!int.TryParse(parts[1], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int channel)) continue;
            if (!Guid.TryParse(parts[2], out Guid moduleInstanceId)) continue;
            if (parts[3].Length == 0) continue;
            if (!float.TryParse(parts[4], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float min)) continue;
            if (!float.TryParse(parts[5], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float max)) continue;

            // Lines are added directly rather than through Bind, so they are kept as saved even
            // where two would clash. Stepped is true only for a literal "1".
            map.mappings.Add(new MidiMapping(
                controller, channel, moduleInstanceId, parts[3],
                min, max, parts[6] == "1", parts[7]));
        }
        return map;
    }

    // '|' and '\n' are the format's own separators - a label is free text.
    private static string Clean(string? text) =>
        (text ?? string.Empty).Replace('|', '/').Replace('\n', ' ').Replace('\r', ' ');
}
