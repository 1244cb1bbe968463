namespace Selbevex.Services;

/// <summary>Who a service is signed in as, for the Services page.</summary>
public sealed class ServiceAccount
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string? Email { get; init; }
    public string? ProfileUrl { get; init; }

    /// <summary>Extra lines shown under the name, such as what the sign-in allows.</summary>
    public IReadOnlyList<string> Details { get; init; } = [];
}
