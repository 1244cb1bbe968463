namespace Selbevex.Services;

/// <summary>
/// What a context menu is allowed to offer, worked out once from the source
/// service's capabilities rather than asked of it three times.
/// </summary>
public readonly record struct EntryActions(bool CanMove, bool CanCopy, bool CanDelete)
{
    /// <summary>Rename is a move.</summary>
    public bool CanRenameMoveAndDelete => CanMove && CanDelete;

    /// <summary>
    /// Derives the menu's offerings from the source service's capability mask.
    /// Copy is offered only for files, and only when the service can both read
    /// and write.
    /// </summary>
    public static EntryActions For(StorageCapabilities capabilities, bool isFolder)
    {
        // Each flag is tested on its own, so extra bits in the mask have no effect on the result.
        bool readable = (capabilities & StorageCapabilities.Read) != 0;
        bool writable = (capabilities & StorageCapabilities.Write) != 0;
        // Move and delete apply to folders and files alike; only copy depends on the entry kind.
        return new EntryActions(
            CanMove: (capabilities & StorageCapabilities.Move) != 0,
            CanCopy: !isFolder && readable && writable,
            CanDelete: (capabilities & StorageCapabilities.Delete) != 0);
    }

    /// <summary>Nothing is on offer.</summary>
    public static readonly EntryActions None = new(false, false, false);
}
