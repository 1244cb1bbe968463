namespace Selbevex.Core;

/// <summary>
/// A module bundle's manifest.json: format marker and versions, ids, name and kind, the
/// interface and content hashes, and the tables of assets the bundle carries.
/// </summary>
public sealed class ModuleBundleManifest
{
    public string Format { get; set; } = "";
    public int Version { get; set; }
    public int FormatVersion { get; set; }
    public Guid ModuleId { get; set; }
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Kind { get; set; } = "";
    public int MaxVoices { get; set; }
    public string InterfaceHash { get; set; } = "";
    public string ContentHash { get; set; } = "";

    /// <summary>A preset pack's target module type; null for a module bundle.</summary>
    public string? TargetTypeId { get; set; }

    public int PresetCount { get; set; }
    public bool LayoutIncluded { get; set; }
    public ModuleRef? RemixOf { get; set; }
    public List<string> ContentFormats { get; set; } = new();
    public List<ModuleBundleEmbed> Embeds { get; set; } = new();
    public List<ModuleBundleSoundFont> SoundFonts { get; set; } = new();
    public List<ModuleBundleEmbeddedFile> EmbeddedContent { get; set; } = new();
    public List<WaveCredit> Credits { get; set; } = new();
    public List<BundleImage> Images { get; set; } = new();
}
