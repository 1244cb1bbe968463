namespace Selbevex.Services;

/// <summary>
/// A sign-in under way, as <see cref="IServiceAuthenticator.BeginSignInAsync"/> describes it: the
/// host opens <see cref="VerificationUrl"/>, shows the instructions, and calls
/// <see cref="IServiceAuthenticator.PollAsync"/> every <see cref="PollInterval"/> until
/// <see cref="Timeout"/>.
/// </summary>
public sealed class SignInSession
{
    /// <summary>The page to open in the browser; null when there is none to open.</summary>
    public string? VerificationUrl { get; init; }

    public string Instructions { get; init; } = "";

    /// <summary>Whether the host asks the user for a value to paste into <see cref="PastedValue"/>.</summary>
    public bool NeedsPastedValue { get; init; }

    /// <summary>The paste field's label.</summary>
    public string PasteLabel { get; init; } = "";

    /// <summary>What the user pasted; set by the host before it polls.</summary>
    public string? PastedValue { get; set; }

    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(2);

    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>The authenticator's own state, handed back to it on each poll.</summary>
    public object? State { get; init; }

    /// <summary>Open the page in a small window rather than a full tab.</summary>
    public bool CompactPage { get; init; }

    /// <summary>What the host disposes once the sign-in ends, such as a loopback listener.</summary>
    public IDisposable? Resources { get; init; }
}
