using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Selbevex.Core;

/// <summary>
/// The <c>.ezmod</c> container for a sealed selbevex bundle:
///
/// <code>
/// offset 0   magic            "EZMOD"            5 bytes
/// offset 5   format version   1 unsigned byte    currently 1
/// offset 6   header length    4 bytes, little-endian
/// offset 10  the header       JSON, UTF-8, header_length bytes
/// …          signature length 4 bytes, little-endian
/// …          the signature    ES256 over the header bytes
/// …          the body         ciphertext, then a 16-byte GCM tag at the end
/// </code>
///
/// <para>
/// This class knows the layout and the header fields. Every cryptographic step goes through the
/// <see cref="ISealingCrypto"/>.
/// </para>
/// </summary>
public static class SealedPackage
{
    /// <summary>Five ASCII characters, five bytes, at the front of every package.</summary>
    public static readonly byte[] Magic = Encoding.ASCII.GetBytes("EZMOD");

    /// <summary>File name extension for a package.</summary>
    public const string Extension = ".ezmod";

    /// <summary>The package format version this class reads and writes.</summary>
    public const byte FormatVersion = 1;

    /// <summary>An AES-256 key — the package key and the grant key — is 32 bytes.</summary>
    public const int KeySize = 32;

    /// <summary>The GCM nonce of either the header's key wrap or the body is 12 bytes.</summary>
    public const int NonceSize = 12;

    /// <summary>Every AES-GCM structure here — the key wrap and the body — adds a 16-byte tag.</summary>
    public const int TagSize = 16;

    /// <summary>Bounds a claimed header length, so a damaged or hostile file declares no 4 GB header.</summary>
    public const int MaxHeaderLength = 1 * 1024 * 1024;

    /// <summary>
    /// Bounds a claimed signature length. An ES256 signature is a fixed 64 bytes; this is generous
    /// slack.
    /// </summary>
    public const int MaxSignatureLength = 1024;

    // magic (5) + format version (1) + header length (4).
    private const int FixedPrefix = 5 + 1 + 4;

    /// <summary>
    /// Whether these bytes start with the package magic followed by the format version this class knows.
    /// </summary>
    public static bool LooksLikePackage(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= FixedPrefix && bytes[..Magic.Length].SequenceEqual(Magic) && bytes[Magic.Length] == FormatVersion;

    /// <summary>
    /// Splits the container into its parts and reads the header, without verifying or opening
    /// anything. A file whose lengths do not fit answers with an honest sentence.
    /// </summary>
    public static SealedPackageParts Parse(byte[] package)
    {
        ArgumentNullException.ThrowIfNull(package);
        var bytes = package.AsSpan();
        if (bytes.Length < FixedPrefix || !bytes[..Magic.Length].SequenceEqual(Magic))
            throw new SealedPackageException("Not an selbevex module package (bad magic).");

        var at = Magic.Length;
        var version = bytes[at];
        if (version != FormatVersion)
            throw new SealedPackageException(
                $"Unsupported module package format version {version}; this app knows {FormatVersion}. A newer selbevex studio may read it.");
        at += 1;

        // The prefix check above guarantees 10 bytes, so this 4-byte read at offset 6 cannot run
        // short.
        var headerLength = BinaryPrimitives.ReadUInt32LittleEndian(bytes[at..]);
        at += 4;
        // headerLength is unsigned, so at + headerLength is computed in 64 bits and cannot wrap.
        // Zero is rejected, as is anything over MaxHeaderLength or running past the end of the
        // file.
        if (headerLength == 0 || headerLength > MaxHeaderLength || at + headerLength > bytes.Length)
            throw new SealedPackageException("The package header length is out of range.");
        // This cast cannot overflow, because the check above bounds headerLength by
        // MaxHeaderLength.
        var headerBytes = at..(int)(at + (int)headerLength);
        at = (int)(at + headerLength);

        // ReadUInt32LittleEndian throws on fewer than 4 bytes. This check turns a file cut short
        // into a SealedPackageException instead.
        if (bytes.Length - at < 4)
            throw new SealedPackageException("The package ends before its signature.");
        var signatureLength = BinaryPrimitives.ReadUInt32LittleEndian(bytes[at..]);
        at += 4;
        // Same bounds as the header length. For example, a 70-byte signature fails against
        // MaxSignatureLength only if it exceeds 1024, but fails here if fewer than 70 bytes
        // remain.
        if (signatureLength == 0 || signatureLength > MaxSignatureLength || at + signatureLength > bytes.Length)
            throw new SealedPackageException("The package signature length is out of range.");
        var signature = at..(int)(at + (int)signatureLength);
        at = (int)(at + signatureLength);

        // The body is the rest of the file, and has to hold at least its own tag.
        if (bytes.Length - at < TagSize)
            throw new SealedPackageException("The package ends before its body tag.");

        // The JSON is read only after every length has been checked. Its fields stay untrusted
        // until VerifyHeader has checked the signature.
        var header = SealedHeader.FromJson(bytes[headerBytes]);

        return new SealedPackageParts(package, header, headerBytes.Start.Value, (int)headerLength, signature.Start.Value, (int)signatureLength, at);
    }

    /// <summary>
    /// Checks the signature over the header, that the header names the known key wrap and body
    /// algorithms, and that its body length matches the file. A header that is not signed by
    /// selbevex central is not allowed to steer any cryptographic step, so nothing about the body is
    /// looked at until this has passed. <paramref name="signingPublicKeySpki"/> is the pinned
    /// signing key as SubjectPublicKeyInfo DER, and empty when this install does not know one yet,
    /// which answers with a sentence.
    /// </summary>
    public static SealedHeader VerifyHeader(byte[] package, ReadOnlySpan<byte> signingPublicKeySpki, ISealingCrypto crypto)
    {
        ArgumentNullException.ThrowIfNull(crypto);
        return VerifyHeader(Parse(package), signingPublicKeySpki, crypto);
    }

    /// <summary>
    /// Every check here must pass before any header field reaches a cryptographic call.
    /// </summary>
    private static SealedHeader VerifyHeader(SealedPackageParts parts, ReadOnlySpan<byte> signingPublicKeySpki, ISealingCrypto crypto)
    {
        if (signingPublicKeySpki.IsEmpty)
            throw new SealedPackageException("No signing key is pinned, so the package cannot be verified. Sign in to selbevex central first.");
        // The signature covers the header bytes exactly as stored in the file, not a
        // re-serialisation of the parsed header.
        if (!crypto.Es256Verify(signingPublicKeySpki, parts.HeaderBytes.Span, parts.Signature.Span))
            throw new SealedPackageException("The package header signature does not verify against selbevex central's signing key.");

        var header = parts.Header;
        if (header.Wrap.Alg != "A256GCMKW")
            throw new SealedPackageException($"Unknown package key wrap algorithm '{header.Wrap.Alg}'.");
        if (header.Body.Alg != "A256GCM")
            throw new SealedPackageException($"Unknown package body algorithm '{header.Body.Alg}'.");
        // GCM ciphertext is the same length as its plaintext, so the header's plaintext length
        // must equal the ciphertext length.
        if (header.Body.Length != parts.Ciphertext.Length)
            throw new SealedPackageException("The body length in the package header does not match the file.");
        return header;
    }

    /// <summary>Unwraps the package key with the 32-byte grant key.</summary>
    public static byte[] UnwrapPackageKey(SealedHeader header, ReadOnlySpan<byte> grantKey, ISealingCrypto crypto)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(crypto);
        if (grantKey.Length != KeySize)
            throw new SealedPackageException($"The grant key must be {KeySize} bytes; this one is {grantKey.Length}.");

        byte[]? packageKey;
        // The crypto throws when the wrap tag does not authenticate; that, a null result and a
        // result of the wrong length are the same refusal.
        try { packageKey = crypto.AesGcmDecrypt(grantKey, header.Wrap.Nonce, header.Wrap.WrappedKey, header.Wrap.Tag); }
        catch (System.Security.Cryptography.CryptographicException) { packageKey = null; }
        if (packageKey is null || packageKey.Length != KeySize)
            throw new SealedPackageException(header.Grant.IsListen
                ? "The package key does not unwrap with this session key."
                : "The package key does not unwrap with this account's key. It was sealed for a different account, or the account key has been rotated since — download it again.");
        return packageKey;
    }

    /// <summary>
    /// The whole open path for a .ezmod file already in hand: verify, unwrap, decrypt, and check
    /// the plaintext against the header's hash. The returned bytes are the sealed bundle, still
    /// zipped.
    /// </summary>
    public static OpenedSealedPackage Open(byte[] package, ReadOnlySpan<byte> grantKey, ReadOnlySpan<byte> signingPublicKeySpki, ISealingCrypto crypto)
    {
        ArgumentNullException.ThrowIfNull(crypto);

        // (1)–(3): the signature, the pinned key, the header's field constraints, and the unwrap.
        var parts = Parse(package);
        var header = VerifyHeader(parts, signingPublicKeySpki, crypto);
        var packageKey = UnwrapPackageKey(header, grantKey, crypto);

        // (4): the body, and the header's hash of what comes out.
        byte[]? binary;
        // The package key is cleared even if decryption throws.
        try
        {
            binary = crypto.AesGcmDecrypt(packageKey, header.Body.Nonce, parts.Ciphertext.Span, parts.Tag.Span);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            binary = null;
        }
        finally
        {
            Array.Clear(packageKey);
        }

        // A throw or a null result means the body tag failed to authenticate.
        if (binary is null)
            throw new SealedPackageException("The package body does not authenticate: it is damaged or has been tampered with.");
        if (binary.Length != header.Body.Length)
            throw new SealedPackageException("The decrypted bundle is not the length the package header says.");
        // The header carries the SHA-256 of the bundle as hex.
        if (!string.Equals(ToHex(crypto.Sha256(binary)), header.Body.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new SealedPackageException("The decrypted bundle does not match the hash in the package header.");

        return new OpenedSealedPackage(header, binary);
    }

    /// <summary>Lowercase hexadecimal, two characters per byte.</summary>
    public static string ToHex(ReadOnlySpan<byte> bytes)
    {
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
            sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    internal static byte[] Base64Field(string value, int expectedLength, string field)
    {
        byte[] bytes;
        // A bad base64 string becomes a SealedPackageException, so callers only have to catch the
        // one type.
        try { bytes = Convert.FromBase64String(value); }
        catch (FormatException) { throw new SealedPackageException($"Header field {field} is not base64."); }
        // For example, a nonce field must decode to exactly 12 bytes. 11 or 13 bytes is rejected,
        // not padded or truncated.
        if (bytes.Length != expectedLength)
            throw new SealedPackageException($"Header field {field} is {bytes.Length} bytes; expected {expectedLength}.");
        return bytes;
    }
}

public sealed record SelectionPreviewSource(Guid ChannelId, string ChannelName, Guid DeviceId, bool IsEffect, int StartTick, int EndTick, int SelectedEndTick, double Seconds)
{
    /// <summary>
    /// With EndTick 960, a SelectedEndTick of 1200 gives true. 960 itself gives false.
    /// </summary>
    public bool Truncated => SelectedEndTick > EndTick;
}
