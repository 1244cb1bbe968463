using System.Text.Json;

namespace Selbevex.Core;

/// <summary>
/// One KEK's wrap of the 32-byte content key: its algorithm, nonce, tag and wrapped key.
/// </summary>
public sealed class SealedWrap
{
    /// <summary>The wrap algorithm.</summary>
    public string Alg { get; init; } = "";

    /// <summary>The 12-byte AEAD nonce.</summary>
    public byte[] Nonce { get; init; } = System.Array.Empty<byte>();

    /// <summary>The 16-byte AEAD tag.</summary>
    public byte[] Tag { get; init; } = System.Array.Empty<byte>();

    /// <summary>The 32-byte wrapped content key.</summary>
    public byte[] WrappedKey { get; init; } = System.Array.Empty<byte>();

    /// <summary>
    /// Each binary field must decode to its exact length (12, 16 and 32 bytes); the label names the
    /// field in any error raised. The algorithm string is taken as given.
    /// </summary>
    internal static SealedWrap Read(JsonElement element) => new()
    {
        Alg = SealedHeader.RequireString(element, "alg"),
        Nonce = SealedPackage.Base64Field(SealedHeader.RequireString(element, "nonce"), 12, "wrap.nonce"),
        Tag = SealedPackage.Base64Field(SealedHeader.RequireString(element, "tag"), 16, "wrap.tag"),
        WrappedKey = SealedPackage.Base64Field(SealedHeader.RequireString(element, "wrappedKey"), 32, "wrap.wrappedKey"),
    };
}

/// <summary>
/// The package's Body block: the algorithm, nonce, length and hash of the sealed bundle.
/// </summary>
public sealed class SealedBody
{
    /// <summary>The body algorithm.</summary>
    public string Alg { get; init; } = "";

    /// <summary>The 12-byte AEAD nonce.</summary>
    public byte[] Nonce { get; init; } = System.Array.Empty<byte>();

    /// <summary>The expected body length in bytes.</summary>
    public long Length { get; init; }

    /// <summary>The SHA-256 of the body.</summary>
    public string Sha256 { get; init; } = "";

    internal static SealedBody Read(JsonElement element)
    {
        // Length is checked before the other fields, so a bad length is reported even when alg or
        // nonce is also wrong.
        var length = SealedHeader.Require(element, "length");
        // Fractional, negative or over-Int64 lengths are all rejected; zero is accepted as an
        // empty body.
        if (length.ValueKind != JsonValueKind.Number || !length.TryGetInt64(out var bodyLength) || bodyLength < 0)
        {
            throw new SealedPackageException("Header field body.length is not a non-negative integer.");
        }
        return new SealedBody
        {
            Alg = SealedHeader.RequireString(element, "alg"),
            Nonce = SealedPackage.Base64Field(SealedHeader.RequireString(element, "nonce"), 12, "body.nonce"),
            Length = bodyLength,
            Sha256 = SealedHeader.RequireString(element, "sha256"),
        };
    }
}
