namespace Selbevex.Core;

/// <summary>
/// What putting a reader's module on their machine came to: installed, or the one reason it did
/// not, and whether the reader needs to sign in again.
/// </summary>
/// <remarks>
/// This lets a console react to an expired sign-in without string-matching its own failure
/// message.
/// </remarks>
public sealed record ModuleInstallOutcome(string Failure, bool NeedsSignIn = false)
{
    /// <summary>Installed, and the files are on the reader's disk.</summary>
    public static ModuleInstallOutcome Installed { get; } = new((string)null);

    /// <summary>Nothing happened, for a reason to show the reader.</summary>
    public static ModuleInstallOutcome Failed(string failure) => new(failure);

    /// <summary>Whether the module is installed now.</summary>
    public bool Succeeded => Failure == null;
}
