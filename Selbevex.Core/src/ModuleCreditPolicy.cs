namespace Selbevex.Core;

/// <summary>
/// Which sounds may travel inside a published module: only those whose licence tier lets them
/// be redistributed (<see cref="ModulePublish.TierTravels"/>).
/// </summary>
public static class ModuleCreditPolicy
{
    /// <summary>An audit of a module's content; a null list means that part was not audited.</summary>
    public sealed class Result
    {
        public IReadOnlyList<string>? Errors { get; init; }
        public IReadOnlyList<string>? Warnings { get; init; }
        public IReadOnlyList<string>? ContentErrors { get; init; }
    }

    public static bool IsRedistributable(WaveCredit credit, out string reason)
    {
        ArgumentNullException.ThrowIfNull(credit);
        if (ModulePublish.TierTravels(credit.LicenceTier))
        {
            reason = "";
            return true;
        }
        var title = string.IsNullOrWhiteSpace(credit.Title) ? "A sound" : $"“{credit.Title.Trim()}”";
        reason = $"{title} is licensed as {SealedPermissions.TierName(credit.LicenceTier)}, which does not allow it to be redistributed inside a module.";
        return false;
    }
}
