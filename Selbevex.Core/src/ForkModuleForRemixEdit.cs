namespace Selbevex.Core;

/// <summary>
/// Forks a store module on a device into a remix of the user's own: the remix definition (see
/// <see cref="ModuleRemix.Prepare"/>) joins the song and the device stops referencing the store
/// version. Revert removes the fork and restores the store reference.
/// </summary>
public sealed class ForkModuleForRemixEdit : IEdit
{
    private ModuleRef? beforeRef;
    private Guid? beforeSource;

    public ForkModuleForRemixEdit(Guid channelId, Guid deviceId, ModuleDefinition remix)
    {
        ArgumentNullException.ThrowIfNull(remix);
        ChannelId = channelId;
        DeviceId = deviceId;
        Remix = remix;
    }

    public Guid ChannelId { get; }
    public Guid DeviceId { get; }
    public ModuleDefinition Remix { get; }
    public string Description => "make a remix";

    public void Apply(Song song)
    {
        ChainDevice device = EditTargets.RequireDevice(EditTargets.RequireChannel(song, ChannelId), DeviceId);
        beforeRef = device.Ref;
        beforeSource = device.SourceDefinitionId;
        song.ModuleDefinitions.Add(Remix);
        device.Ref = null;
        device.SourceDefinitionId = Remix.Id;
    }

    public void Revert(Song song)
    {
        ChainDevice device = EditTargets.RequireDevice(EditTargets.RequireChannel(song, ChannelId), DeviceId);
        device.Ref = beforeRef;
        device.SourceDefinitionId = beforeSource;
        song.ModuleDefinitions.Remove(EditTargets.RequireDefinition(song, Remix.Id));
    }
}
