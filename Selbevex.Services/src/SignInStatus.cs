namespace Selbevex.Services;

/// <summary>Where a sign-in stands after a poll: still waiting, done, or failed.</summary>
public sealed class SignInStatus
{
    public bool IsPending { get; private init; }

    /// <summary>The account signed in, when the sign-in succeeded.</summary>
    public ServiceAccount? Account { get; private init; }

    /// <summary>What to show: progress while pending, the reason after a failure.</summary>
    public string Message { get; private init; } = "";

    public static SignInStatus Pending(string message) => new() { IsPending = true, Message = message };

    public static SignInStatus Succeeded(ServiceAccount account) => new() { Account = account };

    public static SignInStatus Failed(string message) => new() { Message = message };
}
