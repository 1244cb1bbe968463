using System;
using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>A module's creator.</summary>
public sealed class ModuleBundleAuthor
{
    public string UserId { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>A sample embedding that travels with the bundle (SPEC 52.4), keyed by the module id
/// it embeds into.</summary>
public sealed class ModuleBundleEmbed
{
    /// <summary>
    /// The module id is the key that matches this embedding to the module it goes into.
    /// </summary>
    public Guid ModuleId { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>A SoundFont carried by a definition, identified by its font id and SHA-256 digest.</summary>
public sealed class ModuleBundleSoundFont
{
    public Guid DefinitionId { get; set; }
    public Guid FontId { get; set; }
    /// <summary>
    /// Digest held as text; empty until set.
    /// </summary>
    public string Sha256 { get; set; } = "";
}

/// <summary>A preset-pack bundle's parsed content (SPEC 52.4.7.1): its manifest, its presets,
/// and its art. <see cref="TargetTypeId"/> is the manifest's target type id, or "" when it has none.</summary>
public sealed class PresetPackContent
{
    public ModuleBundleManifest Manifest { get; set; } = new();
    public List<Preset> Presets { get; set; } = [];
    /// <summary>
    /// Unlike ModuleBundleContent.Art, this is declared non-nullable but has no default value.
    /// </summary>
    public byte[] Art { get; set; }

    /// <summary>
    /// Never null, so callers can compare it without a null check.
    /// </summary>
    public string TargetTypeId
    {
        get { return Manifest.TargetTypeId ?? ""; }
    }
}

/// <summary>A module bundle's parsed content: the document, its nested modules, its presets,
/// its images, its layout and its art.</summary>
public sealed class ModuleBundleContent
{
    public ModuleBundleManifest Manifest { get; set; } = new();
    public ModuleDefinition Definition { get; set; } = new();
    public List<ModuleDefinition> Nested { get; set; } = [];
    public List<Preset> Presets { get; set; } = [];
    public List<PackageImage> Images { get; set; } = [];
    /// <summary>
    /// Null when the bundle carries no layout.
    /// </summary>
    public ModuleUiLayout? Layout { get; set; }
    public byte[]? Art { get; set; }
}
