namespace Selbevex.Core;

/// <summary>Reference to content in a pack: the pack, the group within it, and the channel it
/// was taken from.</summary>
public readonly record struct PackContentRef(Guid? PackId, string Group, Guid SourceChannelId = default)
{
    /// <summary>
    /// default(PackContentRef) has a null Group, so it does not equal None.
    /// </summary>
    public static readonly PackContentRef None = new(null, "", default);
}
