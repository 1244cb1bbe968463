namespace Selbevex.Core;

/// <summary>
/// The crypto the module-unseal path needs, injected so the decode-and-install logic stays
/// platform-agnostic: the handful of raw primitives the platform has to supply.
/// </summary>
public interface ISealingCrypto
{
    /// <summary>Verifies an ES256 signature of <paramref name="data"/> under an SPKI P-256 public key.</summary>
    bool Es256Verify(ReadOnlySpan<byte> signingPublicKeySpki, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature);

    /// <summary>AES-GCM decrypt-and-verify. Throws on authentication failure - there is no partial output.</summary>
    byte[] AesGcmDecrypt(
        ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag,
        ReadOnlySpan<byte> associatedData = default);

    /// <summary>SHA-256.</summary>
    byte[] Sha256(ReadOnlySpan<byte> data);
}
