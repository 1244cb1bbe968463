namespace Selbevex.Core;

/// <summary>One row of a <see cref="PackUpdate"/>; touched rows are ones the user changed since.</summary>
public sealed class PackChange
{
    public PackChangeKind Kind { get; set; }
    public string Name { get; set; } = "";
    public Guid Id { get; set; }
    public bool Touched { get; set; }
}
