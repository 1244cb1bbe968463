namespace Selbevex.Core.Editing;

/// <summary>
/// Sets or clears which content item a component renders. Pack and item together, as one assignment -
/// not two independent settings, since the item only means anything relative to its pack.
/// </summary>
public sealed class SetComponentContentEdit : IEdit
{
    /// <summary>
    /// Both previous values are captured on every Apply, so Revert restores the pair together,
    /// including nulls.
    /// </summary>
    private Guid? fromPack;
    private Guid? fromItem;

    /// <summary>Pack and item are set as one pair: the item only means anything relative to its pack.</summary>
    public SetComponentContentEdit(Guid channelId, Guid? deviceId, Guid moduleId, Guid? packId, Guid? itemId)
    {
        ChannelId = channelId;
        DeviceId = deviceId;
        ModuleId = moduleId;
        PackId = packId;
        ItemId = itemId;
    }

    /// <summary>Channel owning the module.</summary>
    public Guid ChannelId { get; }

    /// <summary>Device hosting the module; null for the channel's own generator.</summary>
    public Guid? DeviceId { get; }

    /// <summary>Module being repointed.</summary>
    public Guid ModuleId { get; }

    /// <summary>New pack reference, or null to clear it.</summary>
    public Guid? PackId { get; }

    /// <summary>New item reference, or null to clear it.</summary>
    public Guid? ItemId { get; }

    /// <inheritdoc />
    public string Description => ItemId is null ? "clear pack item" : "choose pack item";

    /// <inheritdoc />
    public void Apply(Song song)
    {
        // Throws if the channel or module is gone, so the assignment never silently targets
        // nothing.
        var module = EditTargets.RequireModule(EditTargets.RequireChannel(song, ChannelId), DeviceId, ModuleId);
        fromPack = module.ContentPackId;
        fromItem = module.ContentItemId;
        // Pack and item are written together; any pairing of null and non-null is stored as given.
        module.ContentPackId = PackId;
        module.ContentItemId = ItemId;
    }

    /// <inheritdoc />
    public void Revert(Song song)
    {
        // The target is looked up again rather than kept, so Revert works on the song's current
        // module.
        var module = EditTargets.RequireModule(EditTargets.RequireChannel(song, ChannelId), DeviceId, ModuleId);
        module.ContentPackId = fromPack;
        module.ContentItemId = fromItem;
    }
}
