using System;
using System.Linq;

namespace Selbevex.Core;

/// <summary>
/// Record where a soundfont came from and under what terms it may be shared —
/// plan →  verb: <c>set &lt;soundfont&gt; credit …</c>.
/// </summary>
public sealed class SetSoundFontCreditEdit : IEdit
{
    private SoundFontCredit? before;

    public SetSoundFontCreditEdit(Guid entryId, SoundFontCredit credit)
    {
        ArgumentNullException.ThrowIfNull(credit);
        EntryId = entryId;
        Credit  = credit;
    }

    public Guid             EntryId { get; }
    public SoundFontCredit  Credit  { get; }
    public string           Description
        => "set soundfont licence";

    public void Apply(Song song)
    {
        SoundFontEntry e = SoundFontTargets.RequireEntry(song, EntryId);
        // The snapshot is taken when applied, so Revert restores the entry as it was at that
        // moment.
        before = SoundFontCredit.Of(e);
        Credit.WriteTo(e);
    }

    /// <summary>
    /// Throws InvalidOperationException when no Apply has captured a snapshot yet.
    /// </summary>
    public void Revert(Song song)
        => (before
                ?? throw new InvalidOperationException(
                    "Revert before Apply."))
            .WriteTo(SoundFontTargets.RequireEntry(song, EntryId));
}
/// <summary>
/// The licence fields of a soundfont entry as one value — the unit
/// <see cref="SetSoundFontCreditEdit"/> undoes.
/// </summary>
public sealed record SoundFontCredit(
    string? Licence,
    string? Author,
    string? SourceUrl,
    string  Attribution)
{
    public static SoundFontCredit Of(SoundFontEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return new SoundFontCredit(
            entry.Licence, entry.Author, entry.SourceUrl,
            entry.Attribution ?? "");
    }

    public void WriteTo(SoundFontEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Whitespace-only licence, author or source are stored as null, so a value of only spaces
        // does not survive Of then WriteTo.
        entry.Licence     = string.IsNullOrWhiteSpace(Licence)   ? null : Licence;
        entry.Author      = string.IsNullOrWhiteSpace(Author)    ? null : Author;
        entry.SourceUrl   = string.IsNullOrWhiteSpace(SourceUrl) ? null : SourceUrl;
        entry.Attribution = Attribution ?? "";
    }
}
