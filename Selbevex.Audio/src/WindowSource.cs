namespace Selbevex.Audio;

/// <summary>Where a channel's audio window for a bar comes from: a rendered bar of its sample clips, or nowhere
/// (a bar its pattern clips play).</summary>
internal enum WindowSource { Audio, Unavailable }
