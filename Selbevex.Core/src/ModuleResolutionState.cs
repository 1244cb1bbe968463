namespace Selbevex.Core;

/// <summary>Where a referenced module stands for the current user.</summary>
public enum ModuleResolutionState
{
    /// <summary>
    /// One state per referenced module, for the current user.
    /// </summary>
    Installed,
    EntitledNotInstalled,
    FreeClaimable,
    Paid,
    ListenOnly,
    NeedsSignIn,
    Removed,
    NeedsNewerStudio,
    Unavailable,
    NeedsRefresh,
}
