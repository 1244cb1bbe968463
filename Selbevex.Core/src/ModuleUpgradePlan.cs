namespace Selbevex.Core;

/// <summary>
/// Everything an upgrade of one module would do: which modules line up, what is carried
/// across and what would be dropped. No I/O, only data and the wording built from it.
/// </summary>
public sealed record ModuleUpgradePlan
{
    /// <summary>The channel the module belongs to.</summary>
    public Guid ChannelId { get; init; }

    /// <summary>The device the module belongs to.</summary>
    public Guid DeviceId { get; init; }

    /// <summary>The module's product code.</summary>
    public string ProductCode { get; init; } = "";

    /// <summary>The module's name.</summary>
    public string Name { get; init; } = "";

    /// <summary>The name of the module's author.</summary>
    public string AuthorName { get; init; } = "";

    /// <summary>The module's version before the upgrade.</summary>
    public int FromVersion { get; init; }

    /// <summary>The module's version after the upgrade.</summary>
    public int ToVersion { get; init; }

    /// <summary>Whether the upgrade is compatible.</summary>
    public bool Compatible { get; init; }

    /// <summary>The changelog text for the upgrade, if any.</summary>
    public string? Changelog { get; init; }

    /// <summary>The modules the two sides lined up.</summary>
    public IReadOnlyList<ModuleUpgradeLine> Lines { get; init; } = Array.Empty<ModuleUpgradeLine>();

    /// <summary>The automation lanes that would be dropped.</summary>
    public IReadOnlyList<ModuleUpgradeLane> Lanes { get; init; } = Array.Empty<ModuleUpgradeLane>();

    /// <summary>The wires that would be dropped.</summary>
    public IReadOnlyList<ModuleUpgradeWire> Wires { get; init; } = Array.Empty<ModuleUpgradeWire>();

    /// <summary>The settings that would be dropped.</summary>
    public IReadOnlyList<ModuleUpgradeSetting> Settings { get; init; } = Array.Empty<ModuleUpgradeSetting>();

    /// <summary>
    /// What came across.
    /// </summary>
    public int Carried { get; init; }

    /// <summary>
    /// Whether anything would be dropped: a lane, a wire or a setting.
    /// </summary>
    public bool DropsAnything => Lanes.Count > 0 || Wires.Count > 0 || Settings.Count > 0;

    /// <summary>
    /// The warning line naming what would be dropped. Null when there is nothing to lose.
    /// </summary>
    public string? Cost
    {
        get
        {
            List<string> parts = new();
            // Parts are added as lanes, settings, wires, which is not the order the lists are
            // declared, so the warning names settings before wires. Reordering these blocks
            // changes the sentence.
            if (Lanes.Count > 0)
            {
                parts.Add(Plural(Lanes.Count, "automation lane"));
            }
            if (Settings.Count > 0)
            {
                parts.Add(Plural(Settings.Count, "setting"));
            }
            if (Wires.Count > 0)
            {
                parts.Add(Plural(Wires.Count, "wire"));
            }
            // Null exactly when DropsAnything is false, because each part needs a count above
            // zero. With 2 lanes and 1 wire, the parts are "2 automation lanes" and "1 wire".
            return parts.Count == 0
                ? null
                : $"{ModuleUpgrade.JoinWithAnd(parts)} will be dropped";
        }
    }

    /// <summary>
    /// A plain "s" goes on the end of the whole phrase, so "automation lane" becomes "automation
    /// lanes". Any count other than exactly 1, including 0 or a negative, takes the plural form; 3
    /// gives "3 settings".
    /// </summary>
    internal static string Plural(int n, string noun) =>
        n == 1 ? $"1 {noun}" : $"{n} {noun}s";
}
