namespace Selbevex.Core;

/// <summary>
/// Port "children": parameters that ask the engine to remake a component's port set.
/// </summary>
public static class PortUnits
{
    /// <summary>
    /// Parameter-key prefix marking a component parameter as a port-unit count.
    /// </summary>
    public const string CountPrefix = "ports.";

    /// <summary>
    /// The count parameter for the input or the output side.
    /// </summary>
    public static string CountParam(bool input) =>
        input ? CountPrefix + "in" : CountPrefix + "out";

    /// <summary>
    /// The match is ordinal and case-sensitive, and a null key answers false. Any key that starts
    /// with the prefix counts, not only the two that CountParam produces.
    /// </summary>
    public static bool IsCountParam(string key) =>
        key != null && key.StartsWith(CountPrefix, StringComparison.Ordinal);
}

/// <summary>
/// One edit to a count parameter, as data rather than logic.
/// </summary>
public sealed class PortUnitChange
{
    /// <summary>The child-port parameter this edit moves.</summary>
    public required string CountParam { get; init; }

    /// <summary>The new count.</summary>
    public required int ToCount { get; init; }

    /// <summary>Ids that no longer exist.</summary>
    public IReadOnlyCollection<string> Removed { get; init; } = [];

    /// <summary>
    /// Values moving from one id to another without changing meaning.
    /// </summary>
    public IReadOnlyDictionary<string, string> Renames { get; init; } =
        new Dictionary<string, string>();

    /// <summary>
    /// Values re-meant against the new count rather than followed or forgotten.
    /// </summary>
    public IReadOnlyDictionary<string, Func<float, float>> ValueRemaps { get; init; } =
        new Dictionary<string, Func<float, float>>();

    /// <summary>
    /// Values whose numbers carry a port index, remapped against the new count.
    /// </summary>
    public IReadOnlyDictionary<string, Func<float, float>> ScaleRemaps { get; init; } =
        new Dictionary<string, Func<float, float>>();

    /// <summary>
    /// Human description for undo and diagnostics.
    /// </summary>
    public string Description { get; init; } = "change ports";
}
