namespace Selbevex.Legacy.Packs;

/// <summary>
/// Decoded loop samples, one buffer per stereo side.
/// </summary>
public sealed class TwinAudio
{
    /// <summary>
    /// Both default to empty, never null.
    /// </summary>
    public short[] Left { get; init; } = [];
    public short[] Right { get; init; } = [];
}

public sealed record TwinProblem(string Where, string Message);

/// <summary>
/// Result of checking one legacy pack: the new TOC paths, the TOC bytes, and any problems found.
/// </summary>
public sealed class LegacyTwinResult
{
    /// <summary>New TOC path (legacy "/..." key style) per source loop id.</summary>
    public Dictionary<Guid, string> Paths { get; } = new();
    /// <summary>TOC bytes; Ok is true when present.</summary>
    public byte[]? Toc { get; init; }
    /// <summary>
    /// Ok depends only on Toc being set; it can be true while Problems is not empty.
    /// </summary>
    public bool Ok => Toc != null;

    public string FileName { get; init; } = "";
    public string ChecksumFileName { get; init; } = "";
    public string Checksum { get; init; } = "";
    public List<TwinProblem> Problems { get; } = [];
}
