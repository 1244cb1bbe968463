namespace Selbevex.Core;

/// <summary>
/// The credit a SoundFont or embedded file takes with it when it leaves in a bundle. The
/// credit's remote id is the content's SHA-256, so one file is credited once.
/// </summary>
public static class EmbeddedLicences
{
    public const string ServiceId = "embedded";

    public static WaveCredit CreditFor(SoundFontEntry font, string sha) =>
        Credit(font.Name, font.Licence, font.Author, font.SourceUrl, font.Attribution, sha);

    public static WaveCredit CreditFor(EmbeddedContentItem item, string sha) =>
        Credit(item.Name, item.Licence, item.Author, item.SourceUrl, item.Attribution, sha);

    private static WaveCredit Credit(string name, string? licence, string? author, string? source, string? attribution, string sha) => new()
    {
        ServiceId = ServiceId,
        RemoteId = sha,
        Title = name ?? "",
        Attribution = string.IsNullOrWhiteSpace(attribution)
            ? SongCredits.FormatAttribution(name ?? "", author ?? "", source ?? "", licence ?? "")
            : attribution,
        LicenceTier = TierOf(licence),
    };

    /// <summary>The licence tier a licence's name names: the Creative Commons names, else unknown.</summary>
    private static int TierOf(string? licence)
    {
        var key = new string((licence ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        if (key.StartsWith("cc0") || key.StartsWith("publicdomain")) return 100;
        if (key.StartsWith("ccbync")) return 103;
        if (key.StartsWith("ccbysa")) return 102;
        if (key.StartsWith("ccby")) return 101;
        return 1000;
    }
}
