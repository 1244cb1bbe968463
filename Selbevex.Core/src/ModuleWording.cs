using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Selbevex.Core;

/// <summary>
/// The shared access wording, loaded once from the embedded resource.
/// The permission lines pair with <c>ModulePermissions</c>; the <c>Reason(...)</c> sentences
/// phrase the sandbox's and the author's refusals.
/// </summary>
public static class ModuleWording
{
    public const string ResourceName = "Selbevex.Core.module-wording.json";

    /// <summary>One plain line per permission: the key, and the sentence when it is on and when it is off.</summary>
    public sealed record Line(string Key, string On, string Off);

    private sealed class Wording
    {
        public List<Line> Lines { get; } = new();

        public Dictionary<string, string> Notes { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, string> Reasons { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, string> You { get; } = new(StringComparer.Ordinal);

        public Dictionary<string, string> Short { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>The declaration's plain lines, in the resource's order.</summary>
    public static IReadOnlyList<Line> Lines => Loaded.Value.Lines;

    /// <summary>Phrase keys the reason sentences cover, for a client's switch to match against.</summary>
    public static IReadOnlyCollection<string> ReasonKeys => Loaded.Value.Reasons.Keys;

    /// <summary>
    /// The declaration a creator reads back before granting, one plain sentence per permission in the
    /// resource's order.
    /// </summary>
    public static List<string> Describe(ModulePermissions permissions)
    {
        // Describe throws on null permissions, while DescribeForYou falls back to defaults.
        ArgumentNullException.ThrowIfNull(permissions);
        var wording = Loaded.Value;
        var sentences = new List<string>(wording.Lines.Count);
        foreach (var line in wording.Lines)
        {
            // The hear line reads its On sentence when LicenceToHear is false. Use, and any key
            // not listed here, always reads On.
            var on = line.Key switch
            {
                "hear" => !permissions.LicenceToHear,
                "use" => true,
                "graph" => permissions.GraphOpen,
                "panel" => permissions.PanelEditable,
                "remix" => permissions.RemixAllowed,
                "embed" => permissions.EmbedAllowed,
                "attribution" => permissions.AttributionRequired,
                "presetPacks" => permissions.PresetPacksAllowed,
                _ => true,
            };
            var text = on ? line.On : line.Off;
            var notes = new List<string>();
            switch (line.Key)
            {
                // Notes ride only on lines that are on. A remix line always gets the sale or free
                // note, then the royalty note only when sale is allowed and the percent is above
                // zero.
                case "remix" when on:
                    notes.Add(Note(wording, permissions.RemixSaleAllowed ? "remixSale" : "remixFree"));
                    if (permissions.RemixSaleAllowed && permissions.RemixRoyaltyPercent > 0)
                    {
                        notes.Add(Note(wording, "remixRoyalty", permissions.RemixRoyaltyPercent));
                    }

                    break;
                case "embed" when on && permissions.EmbedRoyaltyPercent > 0:
                    notes.Add(Note(wording, "embedRoyalty", permissions.EmbedRoyaltyPercent));
                    break;
                case "presetPacks" when on && permissions.PresetPackRoyaltyPercent > 0:
                    notes.Add(Note(wording, "presetPackRoyalty", permissions.PresetPackRoyaltyPercent));
                    break;
            }

            // For example, an On text with two notes reads "text — first; second". With no notes
            // the sentence stays bare, with no trailing dash.
            sentences.Add(notes.Count == 0 ? text : text + " — " + string.Join("; ", notes));
        }

        return sentences;
    }

    /// <summary>
    /// Fills a phrase key's <c>{name}</c>, <c>{author}</c>, and <c>{days}</c>; a key the phrase set has
    /// no sentence for is returned as-is.
    /// </summary>
    public static string Reason(string key, string moduleName = "", string authorName = "", int days = 0)
    {
        // A missing or unknown key comes back as the key itself, so a client can still show
        // something. Null becomes "".
        if (string.IsNullOrEmpty(key) || !Loaded.Value.Reasons.TryGetValue(key, out var sentence))
        {
            return key ?? "";
        }

        // Blank names fall back to fixed wording. Days use invariant digits, so the thread culture
        // never changes them. The replacements run in order, so a module name containing {author}
        // or {days} is filled in too.
        return sentence
            .Replace("{name}", string.IsNullOrWhiteSpace(moduleName) ? "this module" : moduleName, StringComparison.Ordinal)
            .Replace("{author}", string.IsNullOrWhiteSpace(authorName) ? "The author" : authorName, StringComparison.Ordinal)
            .Replace("{days}", days.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    /// <summary>
    /// The short chip label for a reason key, empty when the set has none.
    /// </summary>
    public static string Short(string key)
    {
        return !string.IsNullOrEmpty(key) && Loaded.Value.Short.TryGetValue(key, out var chip) ? chip : "";
    }

    /// <summary>
    /// What a person can do with this module right now: the module's declaration and the sandbox's
    /// decision phrased in one short sentence per line.
    /// </summary>
    /// <remarks>
    /// <para>
    /// One line for every line <c>ModuleAccess.PerLine</c> returns; a client that wants to hide some
    /// lines reads <see cref="YouLine.Can"/>, never rewords them.
    /// </para>
    /// <para>
    /// A line the person cannot act on, or one whose reason is <c>licensed</c>, <c>author</c>, or
    /// <c>attribution-required</c>, carries the reason's short chip.
    /// </para>
    /// <para>
    /// Royalty percentages pass straight through from <paramref name="permissions"/>; a client never
    /// computes a revenue number.
    /// </para>
    /// </remarks>
    public static List<YouLine> DescribeForYou(ModulePermissions permissions, ModuleAccessDecision decision)
    {
        ArgumentNullException.ThrowIfNull(decision);
        // Null permissions reads as a default ModulePermissions.
        permissions ??= new ModulePermissions();
        var wording = Loaded.Value;
        var lines = new List<YouLine>(wording.Lines.Count);
        foreach (var line in ModuleAccess.PerLine(permissions, decision))
        {
            var sentence = You(wording, line.Key, permissions);
            var notes = new List<string>();
            var attributedToAuthor = line.ReasonKey is "licensed" or "author" or "attribution-required";
            // A chip shows when the person cannot act, or when the reason points at the author
            // even though they can. Short returns "" for an unknown reason, so no empty note is
            // added.
            var chip = !line.Can || attributedToAuthor ? Short(line.ReasonKey) : "";
            if (!string.IsNullOrEmpty(chip))
            {
                notes.Add(chip);
            }

            if (line.Can)
            {
                switch (line.Key)
                {
                    // This differs from Describe. A sale with a royalty shows the royalty note, a
                    // sale with no royalty shows nothing, and no sale shows the free note.
                    case "remix":
                        if (permissions.RemixSaleAllowed && permissions.RemixRoyaltyPercent > 0)
                        {
                            notes.Add(Note(wording, "remixRoyalty", permissions.RemixRoyaltyPercent));
                        }
                        else if (!permissions.RemixSaleAllowed)
                        {
                            notes.Add(Note(wording, "remixFree"));
                        }

                        break;
                    case "embed" when permissions.EmbedRoyaltyPercent > 0:
                        notes.Add(Note(wording, "embedRoyalty", permissions.EmbedRoyaltyPercent));
                        break;
                    case "presetPacks" when permissions.PresetPackRoyaltyPercent > 0:
                        notes.Add(Note(wording, "presetPackRoyalty", permissions.PresetPackRoyaltyPercent));
                        break;
                }
            }

            // Notes join with " · " here, against "; " in Describe.
            lines.Add(new YouLine(line.Key, sentence, line.Can, line.Neutral, line.ReasonKey, string.Join(" · ", notes)));
        }

        return lines;
    }

    /// <summary>
    /// The listening-only warning for sharing this module to channels it forbids, built from the
    /// <c>listen-warning</c> reason.
    /// </summary>
    /// <param name="moduleName">The module's own name, as shown elsewhere.</param>
    /// <param name="channels">
    /// A plain, comma-separated list of the forbidden destinations about to be offered, for example
    /// <c>"Selbevex"</c>. Blank when unknown reads "that channel", never a blank sentence.
    /// </param>
    public static string ShareWarning(string moduleName, string channels)
    {
        // Reason fills {name} first, then {channels} is filled here. If listen-warning is missing,
        // the key comes back and this Replace finds nothing.
        return Reason("listen-warning", moduleName).Replace("{channels}", string.IsNullOrWhiteSpace(channels) ? "that channel" : channels, StringComparison.Ordinal);
    }

    /// <summary>One line of the per-person reading.</summary>
    /// <param name="Key">The permission's wording key.</param>
    /// <param name="Text">The plain sentence, already in this person's framing.</param>
    /// <param name="Can">Whether the sandbox lets this person do the thing.</param>
    /// <param name="Neutral">Whether the sandbox marks this line as neutral.</param>
    /// <param name="ReasonKey">The sandbox's reason, from <see cref="ModuleWording.ReasonKeys"/>, behind <paramref name="Can"/>.</param>
    /// <param name="Note">
    /// The extra facts that ride with this line, joined with a middle dot. Empty when the line needs
    /// no extra.
    /// </param>
    public sealed record YouLine(
        string Key,
        string Text,
        bool Can,
        bool Neutral,
        string ReasonKey,
        string Note);

    private static string You(Wording wording, string key, ModulePermissions permissions)
    {
        // An attribution line with the requirement off reads its own sentence.
        if (key.Equals("attribution", StringComparison.Ordinal) && !permissions.AttributionRequired)
        {
            // This key is swapped only for the You lookup. The returned YouLine still carries
            // "attribution".
            key = "attributionNotRequired";
        }

        // An unknown key falls back to the key itself.
        return wording.You.TryGetValue(key, out var sentence) ? sentence : key;
    }

    private static string Note(Wording wording, string key, int percent = 0)
    {
        // An unknown note key comes back as the key. Notes called with no percent fill {0} with
        // "0".
        return !wording.Notes.TryGetValue(key, out var note)
            ? key
            : note.Replace("{0}", percent.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
    }

    /// <summary>
    /// The default Lazy mode runs Load once across threads. A throw from Load is cached and
    /// rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Wording> Loaded = new(Load);

    public static string RawJson
    {
        get
        {
            // The resource is read fresh on every call and is not shared with Loaded.
            using var stream = Open();
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }

    private static Stream Open()
    {
        return typeof(ModuleWording).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Embedded resource missing: " + ResourceName);
    }

    /// <summary>
    /// GetProperty throws if any of the five sections is absent. Null strings load as "". In the
    /// dictionaries a repeated name keeps its last value, while Lines keeps duplicates in order.
    /// </summary>
    private static Wording Load()
    {
        using var stream = Open();
        using var document = JsonDocument.Parse(stream);
        var wording = new Wording();
        foreach (var element in document.RootElement.GetProperty("lines").EnumerateArray())
        {
            wording.Lines.Add(new Line(
                element.GetProperty("key").GetString() ?? "",
                element.GetProperty("on").GetString() ?? "",
                element.GetProperty("off").GetString() ?? ""));
        }

        foreach (var note in document.RootElement.GetProperty("notes").EnumerateObject())
        {
            wording.Notes[note.Name] = note.Value.GetString() ?? "";
        }

        foreach (var reason in document.RootElement.GetProperty("reasons").EnumerateObject())
        {
            wording.Reasons[reason.Name] = reason.Value.GetString() ?? "";
        }

        foreach (var you in document.RootElement.GetProperty("you").EnumerateObject())
        {
            wording.You[you.Name] = you.Value.GetString() ?? "";
        }

        foreach (var chip in document.RootElement.GetProperty("short").EnumerateObject())
        {
            wording.Short[chip.Name] = chip.Value.GetString() ?? "";
        }

        return wording;
    }
}
