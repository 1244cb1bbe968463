namespace Selbevex.Audio;

/// <summary>A pattern's render tail conformed to the song's tempo, kept by pattern (or face) key.</summary>
internal sealed class StretchedLoop
{
}
