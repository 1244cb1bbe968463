using System.IO.Compression;

namespace Selbevex.Legacy.Compression;

/// <summary>
/// Gzip decompression of a whole buffer: the inverse of the gzip compression in Funzip.Zip.
/// </summary>
public static class ManagedGZip
{
    /// <summary>The bytes a gzip stream holds; throws InvalidDataException when the data is not
    /// gzip.</summary>
    public static byte[] Decompress(byte[] data)
    {
        using var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        using var output = new MemoryStream();
        gzip.CopyTo(output);
        return output.ToArray();
    }
}
