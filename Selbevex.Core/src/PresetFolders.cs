namespace Selbevex.Core;

/// <summary>
/// The Explorer's folder tree, in rules rather than a tree: the tree is derived from
/// <see cref="Preset.Category"/>, so a folder exists while a preset is in it and there
/// is nothing to keep in sync. '/' joins levels.
/// </summary>
public static class PresetFolders
{
    /// <summary>Where an unfiled preset displays.</summary>
    public const string Unsorted = "Unsorted";

    public const char Separator = '/';

    /// <summary>The folder imports are filed under.</summary>
    public const string ImportRoot = "Imported";

    /// <summary>
    /// Is this folder the import root or somewhere under it?
    /// </summary>
    public static bool IsImportFolder(string folder)
    {
        string path = Normalise(folder);
        // Case-insensitive, so "imported/Pads" counts as an import folder.
        return path.Length > 0 && Contains(ImportRoot, path);
    }

    /// <summary>
    /// Is this preset filed in an import folder?
    /// </summary>
    public static bool IsImported(Preset preset) => IsImportFolder(preset?.Category);

    /// <summary>Where to file an import from <paramref name="source"/>. Already under the
    /// import root → as is; otherwise under the import root.</summary>
    public static string ImportFolderFor(string source)
    {
        string path = Normalise(source);
        if (IsImportFolder(path)) return path;
        // "Bass" becomes "Imported/Bass", and the root becomes "Imported/Unsorted". A path already
        // under the import root comes back normalised but otherwise unchanged.
        return Join(ImportRoot, path.Length == 0 ? Unsorted : path);
    }

    /// <summary>
    /// An upload's presets split by the <see cref="IsImported"/> rule.
    /// </summary>
    public static (List<Preset> Own, List<Preset> Imported) SplitForUpload(IEnumerable<Preset> presets)
    {
        var own = new List<Preset>(); var imported = new List<Preset>();
        // A null sequence reads as empty, and null presets are dropped from both lists.
        foreach (var p in presets ?? [])
            if (p != null) (IsImported(p) ? imported : own).Add(p);
        return (own, imported);
    }

    /// <summary>
    /// The folders with the import folders moved to the end. Both groups keep their
    /// relative order.
    /// </summary>
    public static List<string> ImportsLast(IEnumerable<string> folders, string parent)
    {
        var all = folders.ToList();
        // The folder names are relative to parent, so they are joined with it before the test.
        var imports = all.Where(f => IsImportFolder(Join(parent, f))).ToList();
        all.RemoveAll(f => IsImportFolder(Join(parent, f)));
        all.AddRange(imports);
        return all;
    }

    /// <summary>Backslashes become '/', segments are trimmed and empty segments dropped.</summary>
    public static string Normalise(string? category)
    {
        if (string.IsNullOrWhiteSpace(category)) return "";
        // Backslashes are replaced before splitting, so " a \\ /b " normalises to "a/b".
        var parts = category.Replace('\\', '/').Split(Separator, StringSplitOptions.None);
        var kept = new List<string>(parts.Length);
        foreach (var raw in parts)
        {
            var seg = raw.Trim();
            if (seg.Length > 0) kept.Add(seg);
        }
        return string.Join(Separator, kept);
    }

    /// <summary>The folder a preset displays in; never "".</summary>
    public static string FolderOf(Preset? preset)
    {
        var c = Normalise(preset?.Category);
        return c.Length == 0 ? Unsorted : c;
    }

    /// <summary>Segments of a normalised path: none for the root.</summary>
    public static IReadOnlyList<string> Segments(string? folder)
    {
        var p = Normalise(folder);
        // A normalised path has no empty segments, so Split returns only names.
        return p.Length == 0 ? Array.Empty<string>() : p.Split(Separator);
    }

    /// <summary>The parent path; "" at the root or for a top-level folder.</summary>
    public static string Parent(string? folder)
    {
        var p = Normalise(folder);
        int i = p.LastIndexOf(Separator);
        // Parent("a/b/c") is "a/b".
        return i < 0 ? "" : p.Substring(0, i);
    }

    /// <summary>The last segment — just the name, for a tree row.</summary>
    public static string NameOf(string? folder)
    {
        var p = Normalise(folder);
        int i = p.LastIndexOf(Separator);
        return i < 0 ? p : p.Substring(i + 1);
    }

    public static string Join(string? parent, string? child)
    {
        var a = Normalise(parent); var b = Normalise(child);
        if (a.Length == 0) return b;
        // Both sides are normalised first, so Join("a/", "/b") is "a/b".
        return b.Length == 0 ? a : a + Separator + b;
    }

    /// <summary>Is <paramref name="path"/> the folder or somewhere under it? The root ("")
    /// contains every path.</summary>
    public static bool Contains(string? folder, string? path)
    {
        var f = Normalise(folder); var p = Normalise(path);
        // The trailing separator stops "Imported2" from counting as inside "Imported". All
        // comparisons ignore case.
        return f.Length == 0 || string.Equals(f, p, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(f + Separator, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Where a path under <paramref name="folder"/> moves when that folder moves
    /// to <paramref name="destination"/>: the tail under the old name, attached to the new
    /// one. A path that was not under <paramref name="folder"/> is untouched.</summary>
    public static string Relocate(string? path, string? folder, string? destination)
    {
        var p = Normalise(path); var f = Normalise(folder); var d = Normalise(destination);
        if (!Contains(f, p)) return p;
        // The tail starts after the folder and its separator. With no separator at the root, the
        // whole path is the tail. Relocate("Synths/Bass/Sub", "Synths", "Archive") is
        // "Archive/Bass/Sub", and Relocate("a/b", "", "x") is "x/a/b".
        return Join(d, p.Length == f.Length ? "" : p.Substring(f.Length + (f.Length == 0 ? 0 : 1)));
    }

    /// <summary>
    /// The presets an action on a selection covers: what is checked, plus everything
    /// filed inside a checked folder, limited to those <paramref name="canEdit"/> allows.
    /// A preset counts once.
    /// </summary>
    public static List<Preset> Selected(IEnumerable<Preset> presets, ISet<Guid> ids,
        IEnumerable<string> folders, Func<Preset, bool> canEdit)
        => presets.Where(p => canEdit(p) && (ids.Contains(p.Id) || folders.Any(f => Contains(f, FolderOf(p)))))
                  .DistinctBy(p => p.Id).ToList();

    /// <summary>
    /// The immediate child folders of <paramref name="folder"/>, derived from where
    /// presets sit, sorted by name. An uncategorised preset counts as filed in
    /// <see cref="Unsorted"/>.
    /// </summary>
    public static List<string> ChildFolders(IEnumerable<Preset>? presets, string folder)
    {
        var prefix = Normalise(folder);
        // The separator keeps "Bass" from matching "Bassline/...".
        var under = prefix.Length == 0 ? "" : prefix + Separator;
        // Names differing only by case collapse into one entry, and the first one seen is kept.
        var found = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        if (presets != null)
            foreach (var p in presets)
            {
                // FolderOf never returns "", so at the root an uncategorised preset contributes
                // "Unsorted".
                var c = FolderOf(p);
                if (under.Length > 0)
                {
                    if (!c.StartsWith(under, StringComparison.OrdinalIgnoreCase)) continue;
                    c = c.Substring(under.Length);
                }
                if (c.Length == 0) continue;
                int i = c.IndexOf(Separator);
                found.Add(i < 0 ? c : c.Substring(0, i));
            }
        return new List<string>(found);
    }

    /// <summary>The presets filed exactly in <paramref name="folder"/>, by name.</summary>
    public static List<Preset> PresetsIn(IEnumerable<Preset>? presets, string folder)
    {
        var p = Normalise(folder);
        var result = new List<Preset>();
        if (presets == null) return result;
        foreach (var preset in presets)
            if (string.Equals(FolderOf(preset), p.Length == 0 ? "" : p, StringComparison.OrdinalIgnoreCase))
                result.Add(preset);
        result.Sort((a, b) => string.Compare(a?.Name, b?.Name, StringComparison.OrdinalIgnoreCase));
        return result;
    }

    /// <summary>Every folder that exists, as paths — for move targets and the
    /// "everything" view. Includes <see cref="Unsorted"/> and each folder's ancestors.</summary>
    public static List<string> AllFolders(IEnumerable<Preset>? presets)
    {
        // Unsorted is always listed, even with no presets.
        var all = new SortedSet<string>(StringComparer.OrdinalIgnoreCase) { Unsorted };
        if (presets != null)
            foreach (var p in presets)
            {
                var f = FolderOf(p);
                // Each ancestor is added, so "a/b/c" adds "a/b/c", "a/b" and "a".
                for (var c = f; c.Length > 0; c = Parent(c))
                    all.Add(c);
            }
        return new List<string>(all);
    }

    /// <summary>
    /// Does the preset match a search, by its name, folder, author or the pack's author?
    /// </summary>
    public static bool MatchesSearch(Preset? preset, string? query, string? packAuthor = null)
    {
        if (preset == null) return false;
        return ExplorerSearch.Matches(query, preset.Name, FolderOf(preset), preset.Author, packAuthor);
    }

    /// <summary>The whole catalogue, filtered, sorted by name and then folder.</summary>
    public static List<Preset> Search(IEnumerable<Preset> presets, string? query,
        string? packAuthor = null)
    {
        var result = new List<Preset>();
        if (presets == null) return result;
        foreach (var p in presets)
            if (MatchesSearch(p, query, packAuthor)) result.Add(p);
        result.Sort((a, b) =>
        {
            // Equal names are ordered by folder.
            int byName = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            return byName != 0 ? byName
                : string.Compare(FolderOf(a), FolderOf(b), StringComparison.OrdinalIgnoreCase);
        });
        return result;
    }
}
