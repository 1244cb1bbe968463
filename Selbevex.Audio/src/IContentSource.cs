using System;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The audio framework's access to imported media content. Resolved once per load into
/// handles plus a neutral <see cref="ContentRef"/> each backend adapts into its own handle.
/// </summary>
public interface IContentSource
{
    /// <summary>The content handle for a registry item (e.g. a sound). 0 if unresolvable.</summary>
    int HandleOf(Guid itemId);

    /// <summary>
    /// The content handle for an embedded, unregistered child of an owning content item
    /// (e.g. a ringtone's own sound clip). 0 if unresolvable.
    /// </summary>
    int HandleOfEmbedded(Guid ownerDefinitionId, Guid itemId);

    /// <summary>The neutral ref for a resolved content handle.</summary>
    ContentRef Ref(int handle);

    /// <summary>The materialized bytes of a resolved content handle (no image rasterization involved).</summary>
    byte[] Bytes(int handle);
}
