using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Selbevex.Core;

/// <summary>A sealed package that is malformed or fails to open.</summary>
public sealed class SealedPackageException : Exception
{
    public SealedPackageException(string message) : base(message)
    {
    }

    public SealedPackageException(string message, Exception inner) : base(message, inner)
    {
    }
}

/// <summary>
/// A sealed Recording Package not yet opened: its parsed header, the raw header bytes, the raw
/// signature bytes, and views of the body and tag inside the original package.
/// </summary>
public sealed class SealedPackageParts
{
    /// <summary>
    /// Holds views into the package without copying it; changes to the array show through every
    /// view.
    /// </summary>
    public SealedPackageParts(byte[] package, SealedHeader header, int headerOffset, int headerLength,
        int signatureOffset, int signatureLength, int bodyOffset)
    {
        Package = package;
        Header = header;
        HeaderBytes = new ReadOnlyMemory<byte>(package, headerOffset, headerLength);
        Signature = new ReadOnlyMemory<byte>(package, signatureOffset, signatureLength);
        // The body runs from bodyOffset to the end of the package, and its last 16 bytes are the
        // AEAD tag. For example, a 100-byte package with bodyOffset 60 gives 24 ciphertext bytes
        // at 60 and a tag at 84.
        int bodyLength = package.Length - bodyOffset;
        // A body shorter than 16 bytes gives a negative length and throws here, so callers must
        // check it first.
        Ciphertext = new ReadOnlyMemory<byte>(package, bodyOffset, bodyLength - 16);
        Tag = new ReadOnlyMemory<byte>(package, package.Length - 16, 16);
    }

    /// <summary>The whole sealed package, as received.</summary>
    public byte[] Package { get; }

    /// <summary>The parsed header.</summary>
    public SealedHeader Header { get; }

    /// <summary>The raw header bytes exactly as received.</summary>
    public ReadOnlyMemory<byte> HeaderBytes { get; }

    /// <summary>The raw signature bytes exactly as received.</summary>
    public ReadOnlyMemory<byte> Signature { get; }

    /// <summary>The package's body ciphertext, excluding its trailing 16-byte tag.</summary>
    public ReadOnlyMemory<byte> Ciphertext { get; }

    /// <summary>The package's body tag.</summary>
    public ReadOnlyMemory<byte> Tag { get; }
}

/// <summary>The outcome of opening a sealed package: its header and plaintext bundle.</summary>
public sealed class OpenedSealedPackage
{
    public OpenedSealedPackage(SealedHeader header, byte[] bundle)
    {
        Header = header;
        Bundle = bundle;
    }

    /// <summary>The header.</summary>
    public SealedHeader Header { get; }

    /// <summary>The plaintext bundle.</summary>
    public byte[] Bundle { get; }
}
