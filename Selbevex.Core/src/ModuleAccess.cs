namespace Selbevex.Core;

/// <summary>
/// The access sandbox's view of a module, one line per permission: what the module declares
/// (<see cref="ModulePermissions"/>) met with what this person may do (<see cref="ModuleAccessDecision"/>).
/// </summary>
public static class ModuleAccess
{
    /// <summary>How long a cached entitlement stands without a fresh answer from the store.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromDays(14);

    /// <summary>One permission line: whether the person can, whether the line is only information, and why.</summary>
    public sealed record Line(string Key, bool Can, bool Neutral, string ReasonKey);

    public static List<Line> PerLine(ModulePermissions permissions, ModuleAccessDecision decision)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        ArgumentNullException.ThrowIfNull(decision);
        var author = decision.Reason == "author";
        var owns = author || decision.Reason == "licensed";
        Line Of(string key, bool declared, bool allowed) =>
            new(key, author || (declared && allowed), false, author || declared ? decision.Reason : "");
        return
        [
            new("hear", owns || permissions.LicenceToHear, false, owns || !permissions.LicenceToHear ? decision.Reason : "listen-only"),
            Of("use", true, owns),
            Of("graph", permissions.GraphOpen, decision.CanOpenGraph),
            Of("panel", permissions.PanelEditable, owns),
            Of("remix", permissions.RemixAllowed, decision.CanRemix),
            Of("embed", permissions.EmbedAllowed, owns),
            new("attribution", true, true, permissions.AttributionRequired ? "attribution-required" : ""),
            Of("presetPacks", permissions.PresetPacksAllowed, owns),
        ];
    }
}
