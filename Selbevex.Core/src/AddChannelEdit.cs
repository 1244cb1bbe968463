namespace Selbevex.Core;

/// <summary>Add a channel (lane). Revert removes it by id.</summary>
public sealed class AddChannelEdit : IEdit
{
    private readonly string? description;
    private Guid? parentWas;

    public AddChannelEdit(Channel channel, string? description = null)
    {
        ArgumentNullException.ThrowIfNull(channel);
        Channel = channel;
        this.description = description;
    }

    public Channel Channel { get; }

    public string Description => description ?? "add channel";

    public void Apply(Song song)
    {
        // Saved before Apply may assign Master as parent, so Revert can put back the caller's
        // original null or explicit parent.
        parentWas = Channel.ParentId;

        // Non-master lanes live under Master (unless they already carry a parent).
        // Master itself is the root: ParentId stays null.
        if (!Channel.IsMaster && !Channel.ParentId.HasValue)
        {
            Channel? master = ChannelTreeMath.Master(song.Channels);
            // Guards against making a channel its own parent when it carries the master's Id but
            // is not flagged IsMaster. If there is no master, the channel stays at the root.
            if (master is not null && master.Id != Channel.Id)
                Channel.ParentId = master.Id;
        }

        // A channel is always added with at least one folder, so pattern filing has a target.
        // Revert does not remove this folder.
        if (Channel.PatternFolders.Count == 0) Channel.PatternFolders.Add(new PatternFolder { Name = "Default" });
        song.Channels.Add(Channel);
    }

    public void Revert(Song song)
    {
        Channel current = EditTargets.RequireChannel(song, Channel.Id);
        song.Channels.Remove(current);
        Channel.ParentId = parentWas;
    }
}
