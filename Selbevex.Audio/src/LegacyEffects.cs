namespace Selbevex.Audio;

/// <summary>The effects kept for songs of the older format, as the picker names them.</summary>
public static class LegacyEffects
{
    /// <summary>
    /// A stock effect's picker name: the legacy limiter (the definition older songs' limiter
    /// becomes, <see cref="LegacyLimiterModule"/>) is marked as legacy; others keep their name.
    /// </summary>
    public static string PickerName(Guid definitionId, string name) =>
        definitionId == LegacyLimiterModule.DefinitionId && !name.StartsWith("Legacy", StringComparison.Ordinal)
            ? "Legacy " + name
            : name;
}
