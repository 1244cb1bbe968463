namespace Selbevex.Core;

/// <summary>
/// Moves presets that look imported, but are not yet filed as imports, under the
/// folder <see cref="PresetFolders.ImportFolderFor"/> gives them.
/// </summary>
public static class PresetImportMigration
{
    public const string SerumConversions = "Serum conversions";

    /// <summary>Does this preset carry import notes or sit under the
    /// <see cref="SerumConversions"/> folder?</summary>
    public static bool LooksImported(Preset preset)
    {
        if (preset == null) return false;
        if (preset.ImportNotes is { Count: > 0 }) return true;
        // Only the first segment is compared, ignoring case. "Serum conversions/Leads" qualifies,
        // but "Leads/Serum conversions" does not.
        var first = PresetFolders.Segments(preset.Category).FirstOrDefault() ?? "";
        return string.Equals(first, SerumConversions, StringComparison.OrdinalIgnoreCase);
    }

    public sealed record Move(Preset Preset, string From, string To);

    /// <summary>The moves that would file every preset that looks imported under the
    /// import folder.
    ///
    /// Read-only: the caller decides when to show the user and when to write.</summary>
    public static List<Move> Plan(IEnumerable<Preset> presets)
    {
        var moves = new List<Move>();
        foreach (var preset in presets ?? Array.Empty<Preset>())
        {
            // Presets already under the import root are skipped, so planning again after the moves
            // are applied finds nothing new for them.
            if (preset == null || PresetFolders.IsImported(preset) || !LooksImported(preset)) continue;
            string from = PresetFolders.Normalise(preset.Category);
            // "Serum conversions/Leads" moves to "Imported/Serum conversions/Leads".
            moves.Add(new Move(preset, from, PresetFolders.ImportFolderFor(from)));
        }
        return moves;
    }
}
