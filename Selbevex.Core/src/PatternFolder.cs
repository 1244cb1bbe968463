namespace Selbevex.Core;

/// <summary>A named folder of a channel's pattern bank.</summary>
public sealed class PatternFolder
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public List<Guid> PatternIds { get; set; } = new();
}
