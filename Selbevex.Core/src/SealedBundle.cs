using System.IO.Compression;

namespace Selbevex.Core;

/// A sealed bundle: the unsealed middle of the package format. The body of a
/// bundle package is a zip; this is its shape. <c>manifest.json</c> stands
/// alone at the root; the versions sit under <c>versions/&lt;n&gt;/</c> in
/// ascending n, each carrying its own manifest and artwork; the deduplicated
/// images sit under <c>assets/</c>, named by sha256.
public sealed class SealedBundle
{
    /// At most this many decompressed bytes per bundle entry. Bounds both
    /// images and the manifest; a package may not weigh this in memory.
    public const long MaxEntryBytes = 64L * 1024 * 1024;

    public const string VersionsPrefix = "versions/";
    public const string AssetsPrefix = "assets/";

    /// The root manifest, exactly the bytes the zip carried. Null when the
    /// zip has no <c>manifest.json</c> at its root.
    public string? ManifestJson { get; }

    /// The bundle's versions, ascending. At least one.
    public IReadOnlyList<SealedBundleVersion> Versions { get; }

    /// The bundle's images, by sha256, the exact bytes the zip carried.
    public IReadOnlyDictionary<string, byte[]> Assets { get; }

    internal sealed class VersionFiles
    {
        public string? Definition, Layout, Presets, Manifest;
        public byte[]? Art;
    }

    private SealedBundle(string? manifestJson,
        IReadOnlyList<SealedBundleVersion> versions,
        IReadOnlyDictionary<string, byte[]> assets)
    { ManifestJson = manifestJson; Versions = versions; Assets = assets; }

    public SealedBundleVersion? FindVersion(int n)
    {
        foreach (SealedBundleVersion b in Versions) if (b.N == n) return b;
        return null;
    }

    /// The image's bytes, if the bundle carries an image by that sha256.
    public byte[]? Asset(string? sha256)
        => sha256 is not null
           && Assets.TryGetValue(sha256.ToLowerInvariant(), out byte[]? art)
               ? art : null;

    /// <summary>Reads a bundle body, by name: <c>manifest.json</c> at the
    /// root, <c>versions/&lt;n&gt;/</c> under each version, <c>assets/</c>
    /// the images. Entries this format does not name are ignored, not
    /// refused — a bundle may carry future files a reader will meet — and a
    /// bundle with no versions is refused.</summary>
    public static SealedBundle Read(byte[] zip)
    {
        ArgumentNullException.ThrowIfNull(zip);
        ZipArchive archive;
        try { archive = new ZipArchive(new MemoryStream(zip, writable: false),
                                       ZipArchiveMode.Read); }
        catch (InvalidDataException ex)
        { throw new SealedPackageException(
            "The package body is not a bundle this app can read (not a zip).", ex); }

        // Disposing the archive here is safe because every entry has already been copied into
        // arrays and strings.
        using (archive)
        {
            string? manifestJson = null;
            // Keys are lowercased on insert and compared ignoring case, so Asset finds an image
            // however the caller spells the hex.
            var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            // Keyed by serial in a sorted map so the versions come out ascending whatever order
            // the zip lists them in.
            var staged = new SortedDictionary<int, VersionFiles>();
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string name = entry.FullName.Replace('\\', '/');
                if (name.EndsWith('/') || name.Length == 0) continue;   // directories
                // Checked against the declared size before decompressing; the declared size comes
                // from the zip itself.
                if (entry.Length > MaxEntryBytes)
                    throw new SealedPackageException(
                        $"The bundle entry {name} is larger than a package may be.");

                // A later root manifest.json replaces an earlier one; the same holds for repeated
                // asset and version files.
                if (string.Equals(name, "manifest.json", StringComparison.OrdinalIgnoreCase)) { manifestJson = ReadText(entry); continue; }
                if (name.StartsWith(AssetsPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    string file = name[AssetsPrefix.Length..];
                    // Only files directly under assets/ count; anything in a subfolder is ignored.
                    if (file.Length > 0 && file.IndexOf('/') < 0)
                        assets[file.ToLowerInvariant()] = ReadBytes(entry);
                    continue;
                }
                if (!name.StartsWith(VersionsPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                string rest = name[VersionsPrefix.Length..];
                int slash = rest.IndexOf('/');
                // A version folder must be a whole positive integer; versions/0/, versions/-1/ and
                // versions/x/ are skipped rather than refused, and a file sitting directly under
                // versions/ has no slash and is skipped too.
                if (slash <= 0 || !int.TryParse(rest[..slash], out int n) || n < 1) continue;

                if (!staged.TryGetValue(n, out VersionFiles? files))
                    staged[n] = files = new VersionFiles();
                switch (rest[(slash + 1)..].ToLowerInvariant())
                {
                    case "definition.json": files.Definition = ReadText(entry); break;
                    case "layout.json": files.Layout = ReadText(entry); break;
                    case "presets.json": files.Presets = ReadText(entry); break;
                    case "manifest.json": files.Manifest = ReadText(entry); break;
                    case "art.png": files.Art = ReadBytes(entry); break;
                }
            }

            var versions = new List<SealedBundleVersion>();
            foreach (var (n, files) in staged)
            {
                // A version folder that holds only unknown files still gets staged, so it is
                // refused here rather than dropped.
                if (files.Definition is null && files.Presets is null)
                    throw new SealedPackageException(
                        $"The bundle's version {n} has neither a definition.json nor a presets.json.");
                versions.Add(SealedBundleVersion.Read(n, files, manifestJson));
            }
            if (versions.Count == 0)
                throw new SealedPackageException("The bundle carries no versions/<n>/.");
            // Payloads are restored only once every version and every asset has been read, since
            // any version may point at any image.
            foreach (SealedBundleVersion v in versions) v.RestorePayloads(assets);
            return new SealedBundle(manifestJson, versions, assets);
        }
    }

    private static byte[] ReadBytes(ZipArchiveEntry entry)
    {
        using Stream stream = entry.Open();
        // Presizes the buffer from the declared length; zero or an oversized value lets the stream
        // grow on its own.
        using var bytes = new MemoryStream(entry.Length is > 0 and < int.MaxValue
                                               ? (int)entry.Length : 0);
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }

    private static string ReadText(ZipArchiveEntry entry)
        => System.Text.Encoding.UTF8.GetString(ReadBytes(entry));
}
