namespace Selbevex.Audio;

/// <summary>A group bus's rendered merged bar, kept by the renderer's merged-bar cache (off unless
/// <see cref="NaiveSongRenderer.MergedBarCacheEnabled"/>).</summary>
internal sealed class MergedBarPcm
{
}
