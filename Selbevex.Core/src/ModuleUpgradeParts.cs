namespace Selbevex.Core;

/// <summary>
/// What a new version of a module would do to a song that already uses it: the version in use,
/// the version on offer, whether the offer breaks the module's controls, whether the version in use
/// has been withdrawn, and whether the song is pinned.
/// </summary>
public sealed record ModuleVersionOffer(
    int Current,
    int? Offered,
    bool Breaking,
    bool CurrentYanked,
    bool Pinned)
{
    /// <summary>Nothing to annotate.</summary>
    public static readonly ModuleVersionOffer None = new(0, null, false, false, false);

    /// <summary><see langword="true"/> when there is anything to see — a move, or a withdrawal to flag.</summary>
    public bool Any => Offered != null || CurrentYanked;

    /// <summary>
    /// The short note shown beside the module. A song on a withdrawn version says so before naming
    /// any version it could move to.
    /// </summary>
    public string? Badge
    {
        get
        {
            // A withdrawn version is reported even when nothing is offered, so this check must
            // stay ahead of the Offered test. For example, Current 3 with Offered 5 gives "v3
            // withdrawn · v5 available", and Breaking is not shown then.
            if (CurrentYanked)
            {
                return Offered is int to
                    ? $"v{Current} withdrawn · v{to} available"
                    : $"v{Current} withdrawn by its author";
            }

            // Null here matches Any being false. None (Offered null, not withdrawn) always ends
            // here.
            if (Offered is not int moves)
                return null;

            // The non-breaking text names Current as the version kept, e.g. Offered 5 and Current
            // 3 give "v5 available · pinned to v3".
            return Breaking
                ? $"v{moves} available · breaking"
                : $"v{moves} available · pinned to v{Current}";
        }
    }

    /// <summary>
    /// The longer explanation shown on hover. Version numbers are integers, so nothing interpolated
    /// here is untrusted text.
    /// </summary>
    public string? Tooltip
    {
        get
        {
            // Same order as Badge, so the badge and its tooltip agree about withdrawal.
            if (CurrentYanked)
            {
                return Offered is int carried
                    ? $"The author has withdrawn v{Current}. Nothing has been deleted and this song still plays it — v{carried} is the nearest version that costs nothing to move to."
                    : $"The author has withdrawn v{Current}. Nothing has been deleted and this song still plays it.";
            }

            // Returns null in exactly the cases where Badge does.
            if (Offered is not int moves)
                return null;

            return Breaking
                ? $"v{moves} changes this module's controls, so it is never applied on its own. Upgrading is an explicit, undoable step that says first what it has to drop."
                : $"v{moves} keeps every control exactly where it is. This device is pinned to v{Current}, so it stays there until you say otherwise.";
        }
    }
}

/// <summary>One line of the upgrade message, already rendered.</summary>
public sealed record ModuleUpgradeLine(ModuleUpgradeMark Mark, string Text);

/// <summary>A channel lane affected by an upgrade, by reference.</summary>
public sealed record ModuleUpgradeLane(Guid ChannelId, Guid LaneId, string ChannelName, string Slot, string ParamId);

/// <summary>A channel's wire port affected by an upgrade.</summary>
public sealed record ModuleUpgradeWire(Guid ChannelId, Guid WireId, string ChannelName, string PortName);

/// <summary>A module setting affected by an upgrade, with its recorded value.</summary>
public sealed record ModuleUpgradeSetting(string Slot, string ParamId, float Value, string Label);
