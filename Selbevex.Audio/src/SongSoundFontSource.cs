using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>The SoundFonts a song carries, by id, each read once.</summary>
public sealed class SongSoundFontSource(Song song) : ISoundFontSource
{
    private readonly Dictionary<Guid, SoundFontFile> _loaded = new();

    public SoundFontFile Resolve(Guid id)
    {
        lock (_loaded)
        {
            if (_loaded.TryGetValue(id, out var font)) return font;
            if (song.SoundFonts.Find(f => f.Id == id)?.Data is not { Length: > 0 } data) return null!;
            // A damaged font reads as absent, and is remembered so, not parsed again on the next note.
            try
            {
                return _loaded[id] = SoundFontFile.Parse(data);
            }
            catch (InvalidDataException)
            {
                return _loaded[id] = null!;
            }
        }
    }

    public SoundFontFile TryResolveLoaded(Guid id)
    {
        lock (_loaded) return _loaded.TryGetValue(id, out var font) ? font : null!;
    }
}
