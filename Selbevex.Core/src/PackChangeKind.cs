namespace Selbevex.Core;

/// <summary>
/// What kind of change a pack change is.
/// </summary>
public enum PackChangeKind
{
    /// <summary>
    /// The kinds a pack change can be.
    /// </summary>
    NewLoop,
    WithdrawnLoop,
    Channel,
    Pattern,
    Definition,
}
