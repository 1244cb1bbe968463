namespace Selbevex.Core;

/// <summary>The one shape of a card-meter stream mark: <c>meter:</c> + the card's own meter id.</summary>
public static class CardMeters
{
    public const string Prefix = "meter:";

    public static string MarkFor(string meterId) => Prefix + meterId;

    /// <summary>
    /// The match is ordinal, so it doesn't change with culture.
    /// </summary>
    public static bool IsMark(string? portId) => portId is not null && portId.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// The ! holds because IsMark is false for null. A bare prefix yields an empty id.
    /// </summary>
    public static string? MeterId(string? portId) => IsMark(portId) ? portId![Prefix.Length..] : null;
}
