namespace Selbevex.Core;

/// <summary>The action a store entry offers.</summary>
public enum ModuleStoreAction
{
    /// <summary>
    /// The single action a store entry offers.
    /// </summary>
    Owned,
    Install,
    Get,
    Buy,
    NeedsNewerStudio,
    Removed,
}
