/*
 * Holds module entitlement data and server-issued package and key records whose base64 fields are
 * decoded to bytes on demand. ModuleEntitlements pairs rows with an optional age, judges them
 * against ModuleAccess.Grace, and finds a row by Flc. The decoded byte views return null for blank
 * or malformed text rather than throwing.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selbevex.Core;

namespace Selbevex.Services.Providers.SelbevexCentral;

public sealed record ModuleEntitlements(
    IReadOnlyList<ModuleEntitlement> Rows,
    TimeSpan? Age,
    string? Error)
{
    /// <summary>
    /// With no rows and no Age, Stands is true and Find always returns null.
    /// </summary>
    public static readonly ModuleEntitlements SignedOut =
        new(Array.Empty<ModuleEntitlement>(), null, null);

    /// <summary>
    /// A null Age stands; otherwise age must lie between zero and Grace inclusive, so a negative
    /// age fails.
    /// </summary>
    public bool Stands => Age is not { } age
        || (age >= TimeSpan.Zero && age <= ModuleAccess.Grace);

    /// <summary>
    /// Case-insensitive linear scan returning the first match, so later duplicates are ignored.
    /// </summary>
    public ModuleEntitlement? Find(string? flc)
    {
        foreach (var row in Rows)
            if (string.Equals(row.Flc, flc, StringComparison.OrdinalIgnoreCase))
                return row;

        return null;
    }
}

public sealed class ModuleListenPackage
{
    public string? Grant { get; set; }
    public string? SessionId { get; set; }
    public string? SessionKey { get; set; }
    public DateTimeOffset? Issued { get; set; }
    public DateTimeOffset? Expires { get; set; }
    public string Flc { get; set; } = "";
    public string? Package { get; set; }
    public long Bytes { get; set; }

    /// <summary>
    /// Each read decodes again and returns a fresh array.
    /// </summary>
    public byte[]? KeyBytes => Decode(SessionKey);
    public byte[]? PackageBytes => Decode(Package);

    private static byte[]? Decode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        try
        {
            return Convert.FromBase64String(value);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

public sealed class ModulePackageKey
{
    public string? Key { get; set; }
    public int KeyVersion { get; set; }
    public string? SigningPublicKey { get; set; }

    /// <summary>
    /// Malformed base64 in either field makes this false instead of throwing.
    /// </summary>
    public bool IsUsable =>
        KeyBytes is { Length: > 0 } && SigningPublicKeyBytes is { Length: > 0 };

    public byte[]? KeyBytes => Decode(Key);
    public byte[]? SigningPublicKeyBytes => Decode(SigningPublicKey);

    private static byte[]? Decode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        try
        {
            return Convert.FromBase64String(value);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
