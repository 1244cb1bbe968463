using System;
using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>
/// Brings pack content up to a newer version, or records that the update was
/// skipped (Dismiss). Holds one swap apiece for the channels, patterns, and
/// definitions the update replaced, plus the folder version stamps it moved
/// along or marked as skipped, so Revert can put all of them back.
/// </summary>
public sealed class UpdatePackContentEdit : IEdit
{
    /// <summary>
    /// Each swap holds the object as it was (Was) and as the update leaves it (Now), keyed by Id,
    /// so Apply and Revert only replace list slots and never rebuild objects.
    /// </summary>
    public List<ChannelSwap> Channels { get; } = new();
    public List<PatternSwap> Patterns { get; } = new();
    public List<DefinitionSwap> Definitions { get; } = new();
    public List<FolderStamp> Folders { get; } = new();

    public Guid PackId { get; init; }

    /// <summary>The pack version this edit brings the content to.</summary>
    public int ToVersion { get; init; }

    /// <summary>
    /// Whether this batch dismisses the pack's update rather than applying it, so
    /// Apply stamps the folders as skipped and Revert puts them back.
    /// </summary>
    public bool Dismiss { get; init; }

    public string Description => Dismiss ? "skip a pack update" : "update pack content";

    public void Apply(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);

        foreach (var swap in Channels)
        {
            // A channel deleted since the plan was drawn leaves nothing to swap.
            int i = song.Channels.FindIndex(c => c.Id == swap.Id);
            // Swapping by index keeps the channel at its place in the list, so ordering survives
            // both Apply and Revert.
            if (i >= 0) song.Channels[i] = swap.Now;
        }
        foreach (var swap in Patterns)
        {
            int i = song.Patterns.FindIndex(p => p.Id == swap.Id);
            if (i >= 0) song.Patterns[i] = swap.Now;
        }
        foreach (var swap in Definitions)
        {
            int i = song.ModuleDefinitions.FindIndex(d => d.Id == swap.Id);
            if (i >= 0) song.ModuleDefinitions[i] = swap.Now;
        }
        // Folder stamps run after the channel swaps, so the binding found here belongs to the
        // channel the swap just put in place.
        foreach (var stamp in Folders)
        {
            var binding = song.Channels.Find(c => c.Id == stamp.Id)?.Pack;
            if (binding is null) continue;

            if (Dismiss)
                binding.DismissedVersion = ToVersion;
            else
            {
                binding.PackVersion = ToVersion;
                // A real update clears any earlier dismissal, so a skipped version no longer hides
                // the newer one.
                binding.DismissedVersion = 0;
            }
        }
    }

    public void Revert(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);

        foreach (var swap in Channels)
        {
            int i = song.Channels.FindIndex(c => c.Id == swap.Id);
            if (i >= 0) song.Channels[i] = swap.Was;
        }
        foreach (var swap in Patterns)
        {
            int i = song.Patterns.FindIndex(p => p.Id == swap.Id);
            if (i >= 0) song.Patterns[i] = swap.Was;
        }
        foreach (var swap in Definitions)
        {
            int i = song.ModuleDefinitions.FindIndex(d => d.Id == swap.Id);
            if (i >= 0) song.ModuleDefinitions[i] = swap.Was;
        }
        // The stamps restore both version fields as saved, not as Apply changed them, so undoing a
        // Dismiss also brings back any dismissal that was there before it.
        foreach (var stamp in Folders)
        {
            var binding = song.Channels.Find(c => c.Id == stamp.Id)?.Pack;
            if (binding is null) continue;

            binding.PackVersion = stamp.WasVersion;
            binding.DismissedVersion = stamp.WasDismissed;
        }
    }
}
