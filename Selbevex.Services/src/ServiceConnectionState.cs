using System.Net.Http;

namespace Selbevex.Services;

/// <summary>Where a service stands. Drives what the Services page lets the user do.</summary>
public enum ServiceConnectionState
{
    /// <summary>Not configured, or configured but not signed in.</summary>
    SignedOut,
    /// <summary>The user is currently going through the provider's sign-in.</summary>
    SigningIn,
    /// <summary>Signed in and able to search.</summary>
    Connected,
    /// <summary>Signed in, but the provider could not be reached just now.</summary>
    Offline,
    /// <summary>Sign-in failed outright; the message is in <see cref="IMuzeService.LastError"/>.</summary>
    Error,
    /// <summary>The names providers use for the states above.</summary>
    Disconnected = SignedOut,
    NeedsSignIn = SignedOut,
    NeedsLogin = SignedOut,
    SignedIn = Connected,
    NetworkError = Offline,
    Failed = Error,
}
