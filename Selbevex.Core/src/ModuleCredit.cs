namespace Selbevex.Core;

/// <summary>The credit for a store module a song uses.</summary>
public sealed class ModuleCredit
{
    public string ProductCode { get; set; } = "";
    public int Version { get; set; }
    public string Name { get; set; } = "";
    public string AuthorName { get; set; } = "";
    public int UsageTier { get; set; }
    public bool AttributionRequired { get; set; }
    public string Attribution { get; set; } = "";
    public string SourceUrl { get; set; } = "";
}
