namespace Selbevex.Core;

/// <summary>An opened loop pack: its manifest, its demo song and the song its loops live in.</summary>
public sealed class LoopPackContents
{
    public LoopPackManifest Manifest { get; set; } = new();
    public Song? DemoSong { get; set; }
    public Song PackSong { get; set; } = new();
}
