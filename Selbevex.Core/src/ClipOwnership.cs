using System;

namespace Selbevex.Core;

/// <summary>Resolves which channel owns a clip of a song, and that channel's index — ownership is
/// identity-based: a clip's owner is the channel whose <see cref="Channel.Clips"/> contain its Id;
/// the caller's row index is only a fallback for an unknown clip.
/// <para>
/// Why identity-based: a host captures a row index at selection and keeps it across awaited
/// loads; removing a channel shifts song.Channels, and index-based lookups then point at the wrong
/// channel or out of range. The helpers here resolve owner-by-identity (with the index as fallback
/// for unknown clips), re-resolving at the point of use.
/// </para></summary>
public static class ClipOwnership
{
    /// <summary>The channel owning <paramref name="clipId"/>, by identity, or <c>null</c> when no
    /// channel holds it (deleted/unknown).</summary>
    /// <param name="song">Song.</param>
    /// <param name="clipId">Clip Id; <see cref="Guid.Empty"/> → <c>null</c>.</param>
    public static Channel? ChannelOf(Song? song, Guid clipId)
    {
        if (song is null || clipId == Guid.Empty) return null;
        // Channels are scanned in order, so if two channels held the same id the first would win.
        foreach (var strip in song.Channels)
            if (strip.Clips.Exists(c => c.Id == clipId)) return strip;
        return null;
    }

    /// <summary>The channel owning <paramref name="clipId"/> by identity, falling back to the
    /// channel at <paramref name="fallbackRow"/> when nothing claims the identity; <c>null</c>
    /// when that row is out of range too.</summary>
    /// <param name="song">The current song.</param>
    /// <param name="clipId">An owner clip's identity, or empty.</param>
    /// <param name="fallbackRow">The handle's CHANNEL index — used only when no channel claims
    /// the identity.</param>
    public static Channel? ChannelOf(Song? song, Guid clipId, int fallbackRow)
    {
        // Without a song there is no fallback row either.
        if (song is null) return null;
        var strip = ChannelOf(song, clipId);
        // The row index is used only when no channel claims the identity, so a stale index never
        // overrides a found owner.
        if (strip is null)
        {
            // The index may be stale after channels were removed, hence the range check before
            // indexing.
            if (fallbackRow < 0 || fallbackRow >= song.Channels.Count) return null;
            strip = song.Channels[fallbackRow];
        }
        return strip;
    }
}
