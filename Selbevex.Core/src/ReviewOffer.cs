namespace Selbevex.Core;

/// <summary>
/// Which review button is offered for a pack.
/// </summary>
public enum ReviewOffer
{
    /// <summary>Nothing offered.</summary>
    None,
    /// <summary>The first-review button.</summary>
    Write,
    /// <summary>The edit button for an existing review.</summary>
    Edit,
}
