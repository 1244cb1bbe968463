using System.Security.Cryptography;
using Selbevex.Core;

namespace Selbevex.Studio;

/// <summary>
/// The platform's <see cref="ISealingCrypto"/>: .NET's own ES256 (P-256 with SHA-256, the
/// signature as the fixed 64-byte r‖s), AES-GCM and SHA-256.
/// </summary>
public sealed class SealingCrypto : ISealingCrypto
{
    public bool Es256Verify(ReadOnlySpan<byte> signingPublicKeySpki, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        using var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportSubjectPublicKeyInfo(signingPublicKeySpki, out _);
            // Only a P-256 key is an ES256 key.
            if (ecdsa.KeySize != 256) return false;
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            // A key that does not import, or a signature of the wrong shape, verifies nothing.
            return false;
        }
    }

    public byte[] AesGcmDecrypt(
        ReadOnlySpan<byte> key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag,
        ReadOnlySpan<byte> associatedData = default)
    {
        using var aes = new AesGcm(key, tag.Length);
        var plaintext = new byte[ciphertext.Length];
        // Throws AuthenticationTagMismatchException when the tag does not authenticate.
        aes.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
        return plaintext;
    }

    public byte[] Sha256(ReadOnlySpan<byte> data) => SHA256.HashData(data);
}
