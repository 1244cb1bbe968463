namespace Selbevex.Services;

/// <summary>
/// How a service knows who you are. The Services page asks the service for one of
/// these and says nothing at all about how it works.
/// </summary>
public interface IServiceAuthenticator
{
    /// <summary>What the Services page shows the user.</summary>
    string Description { get; }

    /// <summary>Check whatever is configured.</summary>
    System.Threading.Tasks.Task<AuthOutcome> VerifyAsync(System.Threading.CancellationToken cancellationToken);
}

/// <summary>Whether <see cref="IServiceAuthenticator.VerifyAsync"/> succeeded, and if
/// not, what to show.</summary>
/// <param name="Summary">Shown in the services list.</param>
/// <param name="SafeForDisplay">Keep off the screen unless it's a short code.</param>
public readonly record struct AuthOutcome(bool Ok, string Summary, bool SafeForDisplay = true)
{
    /// <summary>
    /// Both factories leave SafeForDisplay at its default of true, so an outcome that must be kept
    /// off the screen has to be built with the constructor.
    /// </summary>
    public static AuthOutcome Success(string summary) => new(true, summary);
    public static AuthOutcome Failure(string summary) => new(false, summary);
}
