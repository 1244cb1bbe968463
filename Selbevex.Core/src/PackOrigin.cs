using System;

namespace Selbevex.Core;

/// <summary>
/// Product-pack attribution stamped on loops and sample scenes a pack carries. Lives on the
/// loop itself rather than at container level: it is provenance metadata, not pool identity,
/// so it is deliberately invisible to the pool import (which must be pristine).
/// </summary>
public sealed class PackOrigin
{
    /// <summary>The pack container's own ModuleId.</summary>
    public Guid PackId { get; set; }

    /// <summary>Cached display name; the container is a hidden dependency so the browser
    /// needs its own source when a pack is sitting there empty.</summary>
    public string PackName { get; set; } = "";

    public ModulePermissions Permissions { get; set; } = new();

    /// <summary>
    /// Permissions is shared with the source rather than duplicated; mutating it affects both
    /// stamps.
    /// </summary>
    public PackOrigin Copy() => new()
    {
        PackId = PackId,
        PackName = PackName,
        Permissions = Permissions,
    };
}
