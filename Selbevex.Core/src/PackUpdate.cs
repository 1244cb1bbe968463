namespace Selbevex.Core;

/// <summary>What a newer installed version of a loop pack would change in a song.</summary>
public sealed class PackUpdate
{
    public Guid PackId { get; set; }
    public string PackName { get; set; } = "";
    public int FromVersion { get; set; }
    public int ToVersion { get; set; }
    public bool BaselineKnown { get; set; }
    public bool Dismissed { get; set; }
    public List<PackChange> Changes { get; set; } = new();
}
