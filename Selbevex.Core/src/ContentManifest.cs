/*
 * Builds a text manifest of a content directory: one line per file holding the lowercase SHA-256
 * hex of its bytes, two spaces and its forward-slash relative path, sorted ordinally, each line
 * ending in '\n'. Files under a top-level bin or obj folder, and the manifest file itself at the
 * root, are left out. Text-extension files are hashed after CRLF pairs become LF, so only their
 * line endings can differ without changing the digest.
 */
using System.Security.Cryptography;

namespace Selbevex.Core;

public static class ContentManifest
{
    public const string FileName = "content.manifest";

    private static readonly string[] ExcludedDirs = { "bin", "obj" };
    public static readonly string[] TextExtensions =
    {
        ".fx", ".mgcb", ".glslfx", ".frag", ".vert", ".slang", ".slangfx",
    };
    public static readonly string[] BinaryExtensions =
    {
        ".png", ".jpg", ".mp4", ".ttf", ".wav", ".ogg",
    };
    public static IReadOnlyList<(string contentDir, string bundle)> Heads { get; } =
    [
        ("src/Selbevex.Studio.Desktop/Content", "bin/DesktopGL"),
        ("src/Selbevex.Studio.Desktop.DX/Content", "bin/Windows"),
        ("src/Selbevex.Studio/Content", "../wwwroot/Content"),
    ];

    /// <summary>
    /// Only a '\r' directly followed by '\n' is dropped; a lone '\r' stays. For example, the bytes
    /// "a\r\nb\r" hash as "a\nb\r".
    /// </summary>
    private static byte[] HashableBytes(string path)
    {
        byte[] raw = File.ReadAllBytes(path);
        string ext = Path.GetExtension(path);
        if (Array.Exists(TextExtensions,
                e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)) == false)
        {
            return raw;
        }
        var kept = new List<byte>(raw.Length);
        for (int i = 0; i < raw.Length; i++)
        {
            if (raw[i] == (byte)'\r' && i + 1 < raw.Length && raw[i + 1] == (byte)'\n')
            {
                continue;
            }
            kept.Add(raw[i]);
        }
        return kept.ToArray();
    }

    public static string Compute(string contentDir)
    {
        ArgumentException.ThrowIfNullOrEmpty(contentDir);

        var digests = new List<string>();
        foreach (string absPath in Directory.EnumerateFiles(contentDir, "*", SearchOption.AllDirectories))
        {
            string rel = Path.GetRelativePath(contentDir, absPath).Replace('\\', '/');
            // The comparison is case-sensitive and matches only at the root, so a
            // "content.manifest" inside a subfolder is still hashed.
            if (rel == FileName)
            {
                continue;
            }
            // Only the first path segment is checked, so "sprites/bin/x.png" is kept while
            // "bin/x.png" is skipped.
            string top = rel.Split('/')[0];
            if (Array.Exists(ExcludedDirs,
                    d => string.Equals(d, top, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            string hex = Convert.ToHexString(SHA256.HashData(HashableBytes(absPath))).ToLowerInvariant();
            digests.Add(hex + "  " + rel);
        }
        // Enumeration order varies, so the ordinal sort makes the output repeatable. Because lines
        // start with the digest, they end up ordered by hash rather than by path.
        digests.Sort(StringComparer.Ordinal);

        var sb = new System.Text.StringBuilder();
        foreach (string line in digests)
        {
            sb.Append(line).Append('\n');
        }
        return sb.ToString();
    }
}
