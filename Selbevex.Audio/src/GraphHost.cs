namespace Selbevex.Audio;

/// <summary>Which graph hosts a channel's generator in a bar: the full channel graph, or the split bar's
/// generator graph.</summary>
internal enum GraphHost { Full, Split }
