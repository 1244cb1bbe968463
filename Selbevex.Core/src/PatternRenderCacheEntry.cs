namespace Selbevex.Core;

/// <summary>One entry of a song's pattern render cache (<see cref="Song.PatternRenderCache"/>).
/// Nothing in this engine fills the cache yet, so an entry carries nothing.</summary>
public sealed class PatternRenderCacheEntry
{
}
