namespace Selbevex.Core;

/// <summary>A file embedded in one of the bundle's definitions, stored as the asset of its SHA-256.</summary>
public sealed class ModuleBundleEmbeddedFile
{
    public Guid DefinitionId { get; set; }
    public Guid ItemId { get; set; }
    public string Name { get; set; } = "";
    public string Format { get; set; } = "";
    public string Sha256 { get; set; } = "";
}
