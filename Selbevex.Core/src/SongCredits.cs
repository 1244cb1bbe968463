using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Selbevex.Core;

/// <summary>
/// The credits a song has EARNED by using marketplace assets.
/// <para>
/// The credits live on the song and are pruned against what the song still uses — delete
/// the asset and its credit goes with it.
/// </para>
/// </summary>
public static class SongCredits
{
    /// <summary>The source name written into the attribution of a module credit.</summary>
    public const string ModuleCreditSource = "selbevex.studio";

    /// <summary>
    /// The "title by author (source) — licence" attribution line. Single-sourced here.
    /// </summary>
    /// <remarks>
    /// Every field but the title is optional and is left out when blank.
    /// </remarks>
    public static string FormatAttribution(string title, string author, string source, string licenceName)
    {
        var a = new StringBuilder();
        // The title is always quoted, even when blank, giving "" as the minimum result; e.g.
        // ("Pad", "", "selbevex.studio", "CC-BY") gives "Pad" (selbevex.studio) — CC-BY with the
        // title in quotes.
        a.Append('"').Append((title ?? "").Trim()).Append('"');
        if (!string.IsNullOrWhiteSpace(author)) a.Append(" by ").Append(author.Trim());
        if (!string.IsNullOrWhiteSpace(source)) a.Append(" (").Append(source.Trim()).Append(')');
        if (!string.IsNullOrWhiteSpace(licenceName)) a.Append(" — ").Append(licenceName.Trim());
        return a.ToString();
    }

    /// <summary>
    /// Builds the credit for a module from its reference and permissions. The attribution is
    /// only written when the module's permissions require it.
    /// </summary>
    public static ModuleCredit CreditFor(ModuleRef reference, string licenceName, string sourceUrl)
    {
        ArgumentNullException.ThrowIfNull(reference);
        return new ModuleCredit
        {
            ProductCode = reference.ProductCode,
            Version = reference.Version,
            Name = reference.Name,
            AuthorName = reference.AuthorName,
            UsageTier = reference.Permissions.UsageTier,
            AttributionRequired = reference.Permissions.AttributionRequired,
            Attribution = reference.Permissions.AttributionRequired
                ? FormatAttribution(reference.Name, reference.AuthorName, ModuleCreditSource, licenceName)
                : "",
            SourceUrl = sourceUrl ?? "",
        };
    }

    /// <summary>The song's single most restrictive tier from its credits and module credits, and
    /// the asset that supplies it, or <see langword="null"/> when it uses no marketplace assets.</summary>
    public static (int Tier, string Source)? MostRestrictiveTier(Song song, System.Func<int, int> restrictiveness)
    {
        ArgumentNullException.ThrowIfNull(restrictiveness);
        if (song == null) return null;
        // Starting at int.MinValue lets the first credit win even when restrictiveness returns
        // int.MinValue; with no credits at all, worst stays null.
        var worstRank = int.MinValue;
        (int Tier, string Source)? worst = null;
        void Consider(int tier, string source)
        {
            var rank = restrictiveness(tier);
            // Strict comparison keeps the first asset found at the highest rank; wave credits are
            // visited before module credits, so a wave wins a tie with a module.
            if (rank <= worstRank) return;
            worstRank = rank;
            worst = (tier, source);
        }
        foreach (var c in song.Credits) Consider(c.LicenceTier, c.Title);
        foreach (var c in song.ModuleCredits) Consider(c.UsageTier, c.Name);
        return worst;
    }

    /// <summary>
    /// Like MostRestrictiveTier but over wave credits only, returning the credit itself; module
    /// credits are ignored.
    /// </summary>
    public static WaveCredit? MostRestrictive(Song song, System.Func<int, int> restrictiveness)
    {
        if (song == null || song.Credits.Count == 0) return null;
        WaveCredit? worst = null;
        var worstRank = int.MinValue;
        foreach (var c in song.Credits)
        {
            var rank = restrictiveness(c.LicenceTier);
            // Ties keep the earliest credit in list order, matching MostRestrictiveTier.
            if (rank <= worstRank) continue;
            worstRank = rank;
            worst = c;
        }
        return worst;
    }

    /// <summary>
    /// Adds (or replaces) the credit for a module the song uses. Ignored when the credit has
    /// no product code.
    /// </summary>
    public static void RecordModule(Song song, ModuleCredit credit)
    {
        // Codes are compared ignoring case, so re-recording "ABC" replaces an existing "abc".
        if (song == null || credit == null || string.IsNullOrWhiteSpace(credit.ProductCode)) return;
        // Idempotent, like the Wave referral: re-adding a module replaces its record rather
        // than stacking a second one.
        song.ModuleCredits.RemoveAll(c =>
            string.Equals(c.ProductCode, credit.ProductCode, StringComparison.OrdinalIgnoreCase));
        song.ModuleCredits.Add(credit);
    }

    /// <summary>
    /// Drops module credits for products the song no longer references anywhere in its chains.
    /// </summary>
    public static void PruneModules(Song song)
    {
        if (song == null) return;
        var live = new HashSet<string>(
            ReferencedProductCodes(song), StringComparer.OrdinalIgnoreCase);
        // Matching ignores case, so a credit recorded as "ABC" survives while the song references
        // "abc". A credit whose product code is no longer referenced anywhere is dropped.
        song.ModuleCredits.RemoveAll(c => !live.Contains(c.ProductCode));
    }

    /// <summary>
    /// Every marketplace product the song USES, anywhere in its chains — a device's own
    /// <c>Ref</c>, one in the chain of a component, or a sub-device. A <c>Ref</c> only counts
    /// when its product code is non-empty.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> ReferencedProductCodes(Song song)
    {
        if (song == null) yield break;
        foreach (var ch in song.Channels)
            foreach (var d in ch.Chain)
                foreach (var x in ReferencedProductCodes(d)) yield return x;
    }

    private static System.Collections.Generic.IEnumerable<string> ReferencedProductCodes(ChainDevice d)
    {
        // The device's own Ref is yielded before those nested in components and sub-devices, so
        // the same code may be yielded more than once; callers dedupe.
        if (d.Ref != null && !string.IsNullOrWhiteSpace(d.Ref.ProductCode)) yield return d.Ref.ProductCode;
        foreach (var c in d.Components)
            foreach (var e in c.Chain)
                foreach (var x in ReferencedProductCodes(e)) yield return x;
        foreach (var s in d.SubDevices)
            foreach (var x in ReferencedProductCodes(s)) yield return x;
    }

    /// <summary>
    /// Adds (or replaces) a credit for a wave the song's commercial tier depends on. Idempotent
    /// across repeated adds of the same wave — it replaces rather than stacking a second credit.
    /// </summary>
    public static void Record(Song song, WaveCredit credit)
    {
        if (song == null || credit == null) return;
        // A wave is identified by service id (case-insensitive) plus remote id (case-sensitive),
        // so "Svc"/"x1" replaces "svc"/"x1" but not "svc"/"X1".
        song.Credits.RemoveAll(c =>
            string.Equals(c.ServiceId, credit.ServiceId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(c.RemoteId, credit.RemoteId, StringComparison.Ordinal));
        song.Credits.Add(credit);
    }

    /// <summary>
    /// Forgets a credit once its song no longer uses that wave.
    /// </summary>
    public static void Prune(Song song)
    {
        if (song == null) return;
        // Credits are kept only while their WaveBankEntryId matches an entry still in the wave
        // bank; Empty ids are never matched here and survive every prune.
        var live = new HashSet<Guid>(song.WaveBank.Entries.Select(e => e.Id));
        // WaveBankEntryId == Empty is a pre-provenance song: we cannot prove it is still
        // used, so its credit is kept rather than silently dropping a paid license.
        song.Credits.RemoveAll(c => c.WaveBankEntryId != Guid.Empty && !live.Contains(c.WaveBankEntryId));
    }

    /// <summary>Every distinct attribution the song owes, sorted.</summary>
    public static List<string> Attributions(Song song) => song == null ? new List<string>() :
        song.Credits.Select(c => c.Attribution)
            .Concat(song.ModuleCredits.Select(c => c.Attribution))
            .Where(a => !string.IsNullOrWhiteSpace(a)).Distinct()
            .OrderBy(a => a, StringComparer.OrdinalIgnoreCase).ToList();
}
