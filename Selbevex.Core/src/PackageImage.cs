namespace Selbevex.Core;

/// <summary>
/// An image carried by a package, reachable by its id.
/// </summary>
public sealed class PackageImage
{
    /// <summary>The id the image is referenced by.</summary>
    public Guid Id { get; init; }

    /// <summary>Display name.</summary>
    public string Name { get; init; } = "";

    /// <summary>The raw image file.</summary>
    public byte[] Bytes { get; init; } = Array.Empty<byte>();
}
