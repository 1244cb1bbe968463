using System;
using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Core;

/// <summary>
/// What is allowed in a preset's name.
///
/// <para>
/// Some characters are refused outright, for two reasons:
/// </para>
/// <list type="bullet">
/// <item><description><c>\ / : * ? " &lt; &gt; |</c> — none of them is legal on a
/// file system. The name is shown to the user, but it describes a file.</description></item>
/// <item><description><c>*</c> — shown at the end of a name it means a preset has
/// been changed and not saved. <see cref="Display"/> adds that mark, so a
/// <c>*</c> in the name itself would stop meaning anything.</description></item>
/// </list>
/// </summary>
public static class PresetNames
{
    /// <summary>The characters a name may not contain.</summary>
    public const string Illegal = "*/\\:?\"<>|";

    /// <summary>The longest name that is accepted.</summary>
    public const int MaxLength = 48;

    /// <summary>
    /// Why the name is not acceptable, or <c>null</c> when it is.
    /// <paramref name="existing"/> lists the other presets' names, so two
    /// cannot share one.
    /// </summary>
    public static string? Rejection(
        string? name, IEnumerable<string>? existing)
    {
        // Surrounding spaces are dropped before every check, so the length limit and duplicate
        // test apply to the trimmed text.
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return "Give the preset a name.";
        }

        if (trimmed.Length > MaxLength)
        {
            return $"Too long — {MaxLength} characters at most.";
        }

        // Every refused character is collected once, whether from the Illegal list or a control
        // character such as a tab or newline; Distinct keeps "a**b" from listing * twice.
        var bad = trimmed
            .Where(c => Illegal.Contains(c) || char.IsControl(c))
            .Distinct().ToList();
        if (bad.Count > 0)
        {
            var listed = string.Join(" ", bad.Select(
                c => char.IsControl(c) ? "(control)" : c.ToString()));

            // A * gets its own message, naming why it is reserved, even when other bad characters
            // are present too.
            return bad.Contains('*')
                ? "A name cannot contain *  — it is how a changed preset is marked."
                : "A name cannot contain " + listed;
        }

        // Other names are trimmed and compared ignoring case, so " Bass" and "bass" count as the
        // same; a null entry is treated as empty and never matches, since trimmed is not empty
        // here.
        if (existing != null && existing.Any(e => string.Equals(
                (e ?? "").Trim(), trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            return $"There is already a preset called \"{trimmed}\".";
        }

        return null;
    }

    /// <summary>True when <see cref="Rejection"/> finds nothing to object to.</summary>
    public static bool IsAcceptable(string? name, IEnumerable<string>? existing) =>
        Rejection(name, existing) == null;

    /// <summary>
    /// How a preset <em>shows</em> — its trimmed name, with a <c>*</c> on the
    /// end when it has been changed, or an empty string when it has no name.
    /// </summary>
    public static string Display(string? presetName, bool deviated)
    {
        var name = (presetName ?? "").Trim();

        // A nameless preset shows nothing, even when changed, rather than a lone *.
        if (name.Length == 0)
        {
            return "";
        }

        return deviated ? name + '*' : name;
    }
}
