using System.Text.Json;

namespace Selbevex.Core;

/// <summary>
/// The copy's Grant block: what it is authorised for, for whom, and for how long.
/// </summary>
public sealed class SealedGrant
{
    /// <summary>The copy's relationship to its recipient; one of "own", "author" or "listen".</summary>
    public string Kind { get; init; } = "";

    /// <summary>The account an own or author copy was issued for; null on a listen copy.</summary>
    public string? UserId { get; init; }

    /// <summary>The Vault key the account half of the content key was wrapped under; null on listen.</summary>
    public int? KeyVersion { get; init; }

    /// <summary>The listening session a listen copy is bound to; null on an account-bound copy.</summary>
    public string? SessionId { get; init; }

    /// <summary>When the copy was made.</summary>
    public System.DateTimeOffset Issued { get; init; }

    /// <summary>When the copy stops opening, or null for no expiry.</summary>
    public System.DateTimeOffset? Expires { get; init; }

    /// <summary>Whether the copy opens only in its paired session's player.</summary>
    public bool IsListen => Kind == "listen";

    /// <summary>Whether the copy opens for an account: own and author copies do, listen copies never.</summary>
    public bool IsAccountBound => Kind is "own" or "author";

    /// <summary>Whether the copy has expired by the given time; a copy with no expiry never has.</summary>
    public bool IsExpiredAt(System.DateTimeOffset now) => Expires is { } at && now >= at;

    /// <summary>
    /// The Module-layer grant this copy opens as: own, author or listen by the copy's kind, and none
    /// for any other kind.
    /// </summary>
    public ModuleGrant ToModuleGrant() => Kind switch
    {
        "own" => ModuleGrant.Own,
        "author" => ModuleGrant.Author,
        "listen" => ModuleGrant.Listen,
        _ => ModuleGrant.None,
    };

    /// <summary>
    /// Parses one Grant block. Only the kind, and the presence of issued, are enforced here;
    /// whether a userId or sessionId suits the kind is left to the caller.
    /// </summary>
    internal static SealedGrant Read(JsonElement element)
    {
        var kind = SealedHeader.RequireString(element, "kind");
        // An unknown kind is rejected rather than read, so ToModuleGrant's None branch is never
        // reached for a copy built by this reader.
        if (kind != "own" && kind != "author" && kind != "listen")
        {
            throw new SealedPackageException($"Unknown grant kind '{kind}'.");
        }
        // A keyVersion that is missing, not a number, or outside Int32 range (say 3.5 or 2^40)
        // reads as null rather than failing.
        var grant = new SealedGrant
        {
            Kind = kind,
            UserId = SealedHeader.OptionalString(element, "userId"),
            KeyVersion = element.TryGetProperty("keyVersion", out var version) &&
                         version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out var keyVersion)
                ? keyVersion
                : null,
            SessionId = SealedHeader.OptionalString(element, "sessionId"),
            Issued = SealedHeader.RequireTimestamp(element, "issued"),
            Expires = SealedHeader.OptionalTimestamp(element, "expires"),
        };
        return grant;
    }
}
