// Stand-in server, not part of the product: the codes and tokens the sign-in stand-ins hand out.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Selbevex.StandIn;

/// <summary>
/// What a sign-in stand-in has handed out: one-use codes, each bound to what it was asked with;
/// access tokens, which the service's routes accept as <c>Authorization: Bearer</c>; and refresh
/// tokens, which mint new access tokens.
/// </summary>
public sealed class IssuedTokens
{
    private readonly ConcurrentDictionary<string, string> codes = new();
    private readonly ConcurrentDictionary<string, bool> access = new();
    private readonly ConcurrentDictionary<string, bool> refresh = new();

    /// <summary>A fresh random value in lowercase hex.</summary>
    public static string NewValue() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public string NewCode(string boundTo = "")
    {
        var code = NewValue();
        codes[code] = boundTo;
        return code;
    }

    /// <summary>Uses up a code; false for one never issued or already used.</summary>
    public bool TakeCode(string? code, out string boundTo)
    {
        boundTo = "";
        return code is not null && codes.TryRemove(code, out boundTo!);
    }

    public string NewAccess()
    {
        var token = NewValue();
        access[token] = true;
        return token;
    }

    public string NewRefresh()
    {
        var token = NewValue();
        refresh[token] = true;
        return token;
    }

    public bool IsRefresh(string? token) => token is not null && refresh.ContainsKey(token);

    /// <summary>The request carries an access token handed out here.</summary>
    public bool Accepts(StandInRequest request) =>
        request.Headers["Authorization"] is { } header
        && header.StartsWith("Bearer ", StringComparison.Ordinal)
        && access.ContainsKey(header[7..].Trim());
}
