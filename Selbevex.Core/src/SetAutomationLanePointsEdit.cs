namespace Selbevex.Core;

/// <summary>
/// Replace an automation lane's points. Both lists are copied, so later changes to the caller's
/// lists do not alter what undo and redo restore.
/// </summary>
public sealed class SetAutomationLanePointsEdit : IEdit
{
    public SetAutomationLanePointsEdit(Guid channelId, Guid laneId, List<AutomationPoint> fromPoints, List<AutomationPoint> toPoints)
    {
        ArgumentNullException.ThrowIfNull(fromPoints);
        ArgumentNullException.ThrowIfNull(toPoints);
        ChannelId = channelId;
        LaneId = laneId;
        FromPoints = AutomationCurve.Copy(fromPoints);
        ToPoints = AutomationCurve.Copy(toPoints);
    }

    public Guid ChannelId { get; }
    public Guid LaneId { get; }
    public List<AutomationPoint> FromPoints { get; }
    public List<AutomationPoint> ToPoints { get; }

    public string Description => "edit automation";

    public void Apply(Song song) => Target(song).Points = AutomationCurve.Copy(ToPoints);

    public void Revert(Song song) => Target(song).Points = AutomationCurve.Copy(FromPoints);

    private AutomationLane Target(Song song) =>
        AddAutomationLaneEdit.RequireLane(EditTargets.RequireChannel(song, ChannelId), LaneId);
}
