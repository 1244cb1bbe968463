using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Imported media content as the modules see it: a song's content references resolved to handles (their
/// place in the song's list, from 1), whose bytes come from the installed packs through
/// <see cref="InstalledLoader"/>.
/// </summary>
public static class ContentModules
{
    /// <summary>Loads an installed pack item's bytes (pack id, item id), or null when it is not installed.</summary>
    public static Func<Guid, Guid, byte[]?>? InstalledLoader { get; set; }

    /// <summary>Answers whether a pack item is installed (pack id, item id) without reading it; null when the host gives none.</summary>
    public static Func<Guid, Guid, bool>? InstalledProbe { get; set; }

    public static IContentSource ForSong(Song song) => new SongContent(song);

    private sealed class SongContent(Song song) : IContentSource
    {
        public int HandleOf(Guid itemId) => song.Content.FindIndex(c => c.ItemId == itemId) + 1;

        /// <summary>A song's content list holds no embedded children.</summary>
        public int HandleOfEmbedded(Guid ownerDefinitionId, Guid itemId) => 0;

        public ContentRef Ref(int handle) => song.Content[handle - 1];

        public byte[] Bytes(int handle) =>
            handle >= 1 && handle <= song.Content.Count && InstalledLoader?.Invoke(song.Content[handle - 1].PackId, song.Content[handle - 1].ItemId) is { } bytes
                ? bytes : Array.Empty<byte>();
    }
}
