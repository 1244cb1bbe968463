/*
 * Records one change to a channel's automation mode as an undoable edit: Apply writes NewMode and
 * Revert writes OldMode onto the channel looked up by id through EditTargets.RequireChannel.
 */
namespace Selbevex.Core;

/// <summary>
/// Sets a channel's <see cref="AutomationMode"/>. One edit per change.
/// </summary>
public sealed class SetChannelAutomationModeEdit : IEdit
{
    public SetChannelAutomationModeEdit(Guid channelId, AutomationMode oldMode, AutomationMode newMode)
    {
        this.ChannelId = channelId;
        this.OldMode = oldMode;
        this.NewMode = newMode;
    }

    public Guid ChannelId { get; }

    public AutomationMode OldMode { get; }

    public AutomationMode NewMode { get; }

    /// <summary>
    /// The mode's name is lower-cased, so a change to Latch reads "automation mode latch".
    /// </summary>
    public string Description => "automation mode " + this.NewMode.ToString().ToLowerInvariant();

    public void Apply(Song song)
    {
        EditTargets.RequireChannel(song, this.ChannelId).AutomationMode = this.NewMode;
    }

    /// <summary>
    /// Restores the OldMode given at construction, not whatever mode the channel has now.
    /// </summary>
    public void Revert(Song song)
    {
        EditTargets.RequireChannel(song, this.ChannelId).AutomationMode
            = this.OldMode;
    }
}
