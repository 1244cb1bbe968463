using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Core;

/// <summary>
/// The house category vocabulary for modules (and therefore patches).
///
/// A category is free text with no enforcement, so without a vocabulary we get
/// four spellings of the same idea next to nothing at all. There is one place that
/// says what the words are.
///
///   <see cref="SuggestedGenerators"/> / <see cref="SuggestedProcessors"/> are
///     SUGGESTED vocabulary, not a ruling. A category that is not listed is allowed.
///
///   <see cref="Legacy"/> and <see cref="Retired"/> are filing folders: they are
///     never offered as a choice in the menu.
/// </summary>
public static class ModuleCategories
{
    /// <summary>
    /// Generators and Processors are the reader folders: Fallback hands them out for modules
    /// without a category, and Offer never lists them.
    /// </summary>
    public const string Generators = "Generators";
    public const string Processors = "Processors";
    public const string Retired    = "Retired";

    /// <summary>The filing folder for a complete legacy module.</summary>
    public const string Legacy     = "Legacy";

    //  Generators -- sound sources.
    public const string Synth      = "Synth";
    public const string Bass       = "Bass";
    public const string Lead       = "Lead";
    public const string Pad        = "Pad";
    public const string Keys       = "Keys";
    public const string Organ      = "Organ";
    public const string Strings    = "Strings";
    public const string Brass      = "Brass";

    /// <summary>A generator that plays stored samples / multisamples.</summary>
    public const string Rompler    = "Rompler";
    public const string Sampler    = "Sampler";

    public const string Drums      = "Drums";
    public const string Percussion = "Percussion";

    /// <summary>Deliberately sample-less, tracker-ish voices.</summary>
    public const string Chip       = "Chip";
    public const string Noise      = "Noise";

    //  Processors -- effects.
    public const string Reverb      = "Reverb";
    public const string Delay       = "Delay";
    public const string Filter      = "Filter";
    public const string Eq          = "EQ";
    public const string Distortion  = "Distortion";
    public const string Saturation  = "Saturation";
    public const string Dynamics    = "Dynamics";
    public const string Compressor  = "Compressor";
    public const string Modulation  = "Modulation";
    public const string Chorus      = "Chorus";
    public const string Phaser      = "Phaser";
    public const string Flanger     = "Flanger";
    public const string Pitch       = "Pitch";
    public const string Utility     = "Utility";

    /// <summary>Generator folders offered by the picker. Open, not exhaustive.</summary>
    public static IReadOnlyList<string> SuggestedGenerators { get; } = new[]
    {
        Synth, Bass, Lead, Pad, Keys, Organ, Strings, Brass,
        Rompler, Sampler, Drums, Percussion, Chip, Noise,
    };

    /// <summary>Processor folders offered by the picker. Open, not exhaustive.</summary>
    public static IReadOnlyList<string> SuggestedProcessors { get; } = new[]
    {
        Reverb, Delay, Filter, Eq, Distortion, Saturation, Dynamics, Compressor,
        Modulation, Chorus, Phaser, Flanger, Pitch, Utility,
    };

    /// <summary>Every suggested folder, for browsing/grouping.</summary>
    public static IReadOnlyList<string> Suggested { get; } =
        SuggestedGenerators.Concat(SuggestedProcessors).ToList();

    /// <summary>The suggested folders for processors or for generators.</summary>
    public static IReadOnlyList<string> SuggestedFor(bool isEffect)
        => isEffect ? SuggestedProcessors : SuggestedGenerators;

    /// <summary>
    /// Menu order for folders: alphabetical, with <see cref="Legacy"/> sunk beneath
    /// the working names and <see cref="Retired"/> pinned to the bottom so retired
    /// modules never clutter the working menus.
    /// </summary>
    public static IComparer<string> MenuOrder { get; } = new RetiredLastComparer();

    /// <summary>
    /// Ranks folders in three bands (working names, then Legacy, then Retired) and alphabetically
    /// within a band.
    /// </summary>
    private sealed class RetiredLastComparer : IComparer<string>
    {
        public int Compare(string? a, string? b)
        {
            var ra = IsRetired(a);
            var rb = IsRetired(b);
            // Retired is tested before Legacy so that Retired ends up below Legacy. A positive
            // result puts a after b. Null is neither Retired nor Legacy, so it sorts with the
            // working names.
            if (ra != rb) return ra ? 1 : -1;

            // Legacy sinks beneath the working names but above Retired.
            var la = IsLegacy(a);
            var lb = IsLegacy(b);
            if (la != lb) return la ? 1 : -1;

            // Two spellings in the same band, such as "Retired" and "retired ", are ordered here
            // by their raw text. The current culture decides this order, so it can differ between
            // machines.
            return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    /// <summary>
    /// The folders offered when you pick or create a category: every folder a module
    /// is already in, plus the generator/processor suggestions,
    /// minus the reader and filing folders nobody chooses from the menu.
    /// </summary>
    /// <param name="inUse">The category spelling of every module you have.</param>
    /// <param name="isEffect">Whether the suggestions are for processors.</param>
    public static List<string> Offer(IEnumerable<string> inUse, bool isEffect)
    {
        // The set ignores case, so the first spelling met in inUse is the one kept. "reverb"
        // followed by "Reverb" gives only "reverb".
        var seen = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        var folders = new List<string>();

        foreach (var raw in inUse ?? Enumerable.Empty<string>())
        {
            var c = Normalise(raw);

            // Skip the readers themselves and the filing folders: they describe which
            // reader you are in, not what a module does, and neither is something a
            // module is meant to live in.
            if (c.Length == 0)
                continue;
            // c is already normalised, so " generators " is skipped too.
            if (string.Equals(c, Generators, StringComparison.CurrentCultureIgnoreCase) ||
                string.Equals(c, Processors, StringComparison.CurrentCultureIgnoreCase) ||
                IsRetired(c) || IsLegacy(c))
                continue;
            if (!seen.Add(c))
                continue;

            folders.Add(c);
        }

        // The sort runs before the suggestions are appended. In-use folders therefore come first,
        // alphabetically, and unused suggestions follow in their list order.
        folders.Sort(
            (a, b) => string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase));

        // A suggestion already in use under any casing is not added again, because seen already
        // holds that spelling.
        foreach (var suggestion in SuggestedFor(isEffect))
            if (seen.Add(suggestion))
                folders.Add(suggestion);

        return folders;
    }

    /// <summary>
    /// The folders from <paramref name="offered"/> that contain what you typed.
    ///
    /// <para>Every folder when you have typed nothing, and an empty list when
    /// nothing fits.</para>
    /// </summary>
    public static List<string> Matching(IEnumerable<string> offered, string typed)
    {
        // Only the typed text is normalised, and offered folders are compared as given. A null
        // typed value becomes "" and so matches every folder.
        var wanted = Normalise(typed);
        var matched = new List<string>();
        if (offered is null) return matched;

        foreach (var folder in offered)
        {
            // Blank folders are left out even when nothing was typed.
            if (string.IsNullOrEmpty(folder)) continue;

            if (wanted.Length == 0 ||
                folder.Contains(wanted, StringComparison.CurrentCultureIgnoreCase))
                matched.Add(folder);
        }
        return matched;
    }

    /// <summary>
    /// Trim, and collapse internal runs of whitespace to a single space, so "Reverb "
    /// and "Reverb" are the same category rather than two folders that look alike.
    /// </summary>
    public static string Normalise(string? category)
    {
        // Null, empty and all-whitespace input all give "", which callers read as "no category".
        if (string.IsNullOrWhiteSpace(category))
            return "";

        var sb = new System.Text.StringBuilder(category.Length);
        var pendingSpace = false;
        foreach (var ch in category)
        {
            if (char.IsWhiteSpace(ch))
            {
                // Leading whitespace never sets the flag because nothing has been appended yet.
                // Trailing whitespace is dropped because the space is only written before the next
                // visible character. Tabs and line breaks count too, so "  Tape \t Delay " becomes
                // "Tape Delay".
                pendingSpace = sb.Length > 0;
                continue;
            }
            if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The category a module falls back to when it carries none: one of the two
    /// reader folders.
    /// </summary>
    public static string Fallback(bool isEffect)
        => isEffect ? Processors : Generators;

    /// <summary>
    /// Whether this category is the folder that holds modules the user has retired.
    /// </summary>
    public static bool IsRetired(string? category)
        => string.Equals(Normalise(category), Retired,
                         StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Whether this category is the filing folder for a complete legacy module.
    /// </summary>
    public static bool IsLegacy(string? category)
        => string.Equals(Normalise(category), Legacy,
                         StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// Which SOURCE folders a module is read from during a folder scan: its own
    /// folder, plus the <see cref="Legacy"/> folder when legacy versions are on.
    /// </summary>
    public static IReadOnlyList<string> FoldersFor(string? category, bool isEffect, bool isLegacy)
    {
        // A blank category falls back before the Legacy check, so (null, true, true) gives
        // ["Processors", "Legacy"].
        var folder = Of(category, isEffect);

        // The Legacy folder is only scanned when legacy versions are switched on.
        if (!isLegacy || IsLegacy(folder))
            return new[] { folder };

        // Reached only with legacy on and a folder other than Legacy. ("Pad", false, true) gives
        // ["Pad", "Legacy"], while ("Legacy", false, true) returns "Legacy" once.
        return new[] { folder, Legacy };
    }

    /// <summary>
    /// The normalised category, or the reader's fallback folder when it carries none.
    /// </summary>
    public static string Of(string? category, bool isEffect)
    {
        var n = Normalise(category);
        // Of(" Pad ", false) gives "Pad", and Of(null, true) gives "Processors".
        return n.Length == 0 ? Fallback(isEffect) : n;
    }

    /// <summary>Case-insensitive, trimmed comparison for category spellings.</summary>
    public static bool Same(string? a, string? b)
        => string.Equals(Normalise(a), Normalise(b),
                         StringComparison.CurrentCultureIgnoreCase);
}
