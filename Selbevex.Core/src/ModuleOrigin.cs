using System;
using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>
/// A reference to a product, the shape the server reads and writes.
/// </summary>
public sealed record ModuleRef
{
    /// <summary>
    /// Defaults to an empty string, not null.
    /// </summary>
    public string ProductCode { get; init; } = "";

    /// <summary>Empty until the product has been published at least once.</summary>
    public Guid ProductId { get; init; }

    /// <summary>
    /// Serialized with the rest of the record, unlike the origin's OpenedByAuthor flag.
    /// </summary>
    public Guid ModuleId { get; init; }

    public int Version { get; init; }

    public ModulePinPolicy PinPolicy { get; init; }

    public string Name { get; init; } = "";

    public string AuthorName { get; init; } = "";

    public ChainDeviceKind Kind { get; init; }

    /// <summary>
    /// Defaults to a fresh ModulePermissions. Checks reads RemixOf.Permissions with no null guard.
    /// </summary>
    public ModulePermissions Permissions { get; init; } = new ModulePermissions();

    /// <summary>
    /// The <see cref="Version"/> the user was last asked about, so the prompt happens once.
    /// <see cref="ModulePublish.PayloadJson"/> does not carry it.
    /// </summary>
    public int UpdatePromptedVersion { get; init; }
}

/// <summary>
/// Metadata that remembers where a song came from.
/// </summary>
public sealed class ModuleOrigin
{
    /// <summary>The catalogued product this song was derived from.</summary>
    public ModuleRef RemixOf { get; set; }

    /// <summary>The product this song was published as.</summary>
    public ModuleRef PublishedAs { get; set; }

    /// <summary>
    /// Set when the song's generator has been opened as a module. Not serialized: an
    /// in-memory permission.
    /// </summary>
    [JsonIgnore]
    public bool OpenedByAuthor { get; set; }
}
