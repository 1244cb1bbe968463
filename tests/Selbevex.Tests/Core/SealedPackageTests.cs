/*
 * Tests the sealed module package format end to end. The Seal helper rearranges a module bundle
 * into a sealed bundle's layout, encrypts it, signs it and frames it; SealedPackage then reads it
 * back through header verification, key unwrapping and opening. Seal writes the magic, one
 * format-version byte, a four-byte header length, the JSON header, a four-byte signature length,
 * the signature, the body ciphertext and a 16-byte GCM tag. The malformed-input test builds
 * truncated frames of that same shape by hand, and each refusal is checked by its exception
 * message.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Selbevex.Core;
using Selbevex.Studio;

namespace Selbevex.Tests.Core;

public class SealedPackageTests
{
    /// <summary>
    /// Shared by both tests and passed to every SealedPackage call that needs a crypto helper.
    /// </summary>
    private static readonly SealingCrypto Crypto = new();

    /// <summary>
    /// AES-GCM with a 16-byte tag: the ciphertext has the plaintext's length and the tag comes back
    /// separately, which is why Seal can append it after the body.
    /// </summary>
    private static byte[] Encrypt(byte[] key, byte[] nonce, byte[] plaintext, out byte[] tag)
    {
        using var aes = new AesGcm(key, 16);
        var ciphertext = new byte[plaintext.Length];
        tag = new byte[16];
        aes.Encrypt(nonce, plaintext, ciphertext, tag);
        return ciphertext;
    }

    /// <summary>A module bundle re-filed as a sealed bundle's version 1.</summary>
    private static byte[] SealedBundleZip(ModuleDefinition definition, PackageImage image)
    {
        // Writes an ordinary module bundle with one preset named Init and the given image, then
        // re-reads it as a zip so its entries can be moved.
        var bundle = ModuleBundle.Write(new ModuleBundleContent { Definition = definition, Presets = [new Preset { Name = "Init" }], Images = [image] });
        using var input = new ZipArchive(new MemoryStream(bundle));
        using var output = new MemoryStream();
        // The output stream is left open so ToArray can read it after the archive is disposed,
        // which is when the zip's central directory is written.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
            foreach (var entry in input.Entries)
            {
                // Asset entries stay at the zip's root; every other entry moves under versions/1/,
                // so the result carries a single version 1.
                var name = entry.FullName.StartsWith(ModuleBundle.AssetsPrefix) ? entry.FullName : "versions/1/" + entry.FullName;
                using var from = entry.Open();
                using var to = zip.CreateEntry(name).Open();
                from.CopyTo(to);
            }
        return output.ToArray();
    }

    /// <summary>Seals a bundle: the body under a fresh package key, that key wrapped under the grant key, the header signed.</summary>
    private static byte[] Seal(byte[] bundle, byte[] grantKey, ECDsa signer, bool yanked = false)
    {
        // Two key levels: a random 32-byte package key encrypts the bundle, and the grant key
        // encrypts only that package key, so opening needs the grant key first.
        var packageKey = RandomNumberGenerator.GetBytes(32);
        // Each encryption gets its own random 12-byte nonce, the usual GCM nonce size.
        var (wrapNonce, bodyNonce) = (RandomNumberGenerator.GetBytes(12), RandomNumberGenerator.GetBytes(12));
        var wrapped = Encrypt(grantKey, wrapNonce, packageKey, out var wrapTag);
        var body = Encrypt(packageKey, bodyNonce, bundle, out var bodyTag);
        // The header holds everything needed to unwrap and check the body, including the bundle's
        // length and SHA-256 in hex; only the yanked flag changes between calls.
        var header = JsonSerializer.SerializeToUtf8Bytes(new
        {
            product = new { flc = "pad", id = Guid.NewGuid(), moduleId = Guid.NewGuid(), name = "Pad", kind = "generator", author = new { id = "u1", name = "Ann" } },
            versions = new object[] { new { n = 1, interfaceHash = "abc", yanked, created = "2024-01-01T00:00:00Z", permissions = new { remixAllowed = false, remixSaleAllowed = false, remixRoyaltyPercent = 0, usageTier = "CcBy" } } },
            grant = new { kind = "own", userId = "u2", keyVersion = 3, issued = "2024-02-01T00:00:00Z", expires = "2025-02-01T00:00:00Z" },
            wrap = new { alg = "A256GCMKW", nonce = Convert.ToBase64String(wrapNonce), tag = Convert.ToBase64String(wrapTag), wrappedKey = Convert.ToBase64String(wrapped) },
            body = new { alg = "A256GCM", nonce = Convert.ToBase64String(bodyNonce), length = bundle.Length, sha256 = SealedPackage.ToHex(SHA256.HashData(bundle)) },
        });
        // Signs the exact header bytes written into the package; P1363 gives a fixed-size r-then-s
        // signature instead of DER.
        var signature = signer.SignData(header, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The magic bytes are copied in first, and the initializer appends the format-version byte
        // after them.
        var package = new List<byte>(SealedPackage.Magic) { SealedPackage.FormatVersion };
        package.AddRange(BitConverter.GetBytes(header.Length));
        package.AddRange(header);
        package.AddRange(BitConverter.GetBytes(signature.Length));
        package.AddRange(signature);
        package.AddRange(body);
        package.AddRange(bodyTag);
        return package.ToArray();
    }

    /// <summary>
    /// Seals one bundle, checks the header and version 1's reference, opens and reads the body,
    /// then checks that each kind of wrong input gets its own refusal.
    /// </summary>
    [Fact]
    public void A_sealed_package_opens_under_its_keys_into_its_bundle_and_refuses_anything_else()
    {
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The exported public key is what the reader pins, and it checks the signature against
        // this key only.
        var pinned = signer.ExportSubjectPublicKeyInfo();
        var grantKey = RandomNumberGenerator.GetBytes(32);
        var definition = new ModuleDefinition { Name = "Pad", SoundFonts = [new SoundFontEntry { Name = "keys", Data = [1, 2, 3] }] };
        var image = new PackageImage { Id = Guid.NewGuid(), Name = "face", Bytes = [4, 5] };
        var package = Seal(SealedBundleZip(definition, image), grantKey, signer);

        Assert.True(SealedPackage.LooksLikePackage(package));
        var header = SealedPackage.VerifyHeader(package, pinned, Crypto);
        Assert.Equal(("pad", "Ann", ModuleGrant.Own, 3), (header.Product.Flc, header.Product.Author.Name, header.Grant.ToModuleGrant(), header.Grant.KeyVersion));
        // The grant's expiry in the header falls before the moment checked here, so the grant
        // reports expired.
        Assert.True(header.Grant.IsExpiredAt(new DateTimeOffset(2025, 3, 1, 0, 0, 0, TimeSpan.Zero)));
        var reference = header.ToRef(1);
        Assert.Equal(("pad", 1, false, 101), (reference.ProductCode, reference.Version, reference.Permissions.RemixAllowed, reference.Permissions.UsageTier));
        // The header lists only version 1, so a reference to version 2 throws.
        Assert.Throws<SealedPackageException>(() => header.ToRef(2));

        var opened = SealedPackage.Open(package, grantKey, pinned, Crypto);
        // The opened bytes are the zip built by SealedBundleZip, so version 1's definition, preset
        // and image come back from versions/1/.
        var bundle = SealedBundle.Read(opened.Bundle);
        var version = bundle.FindVersion(1);
        Assert.Equal("Pad", version.Primary(definition.Id).Name);
        Assert.Equal([1, 2, 3], version.Primary(definition.Id).SoundFonts[0].Data);
        Assert.Equal("Init", version.Presets.Single().Name);
        var face = version.Images.Single();
        Assert.Equal((image.Id, "face"), (face.Id, face.Name));
        // Assets are looked up by the image's hash in upper case.
        Assert.Equal([4, 5], bundle.Asset(face.Sha256.ToUpperInvariant()));

        // Refusals: no pinned key, another key pair, a changed header or body byte, another grant key.
        string Refusal(Action open) => Assert.Throws<SealedPackageException>(open).Message;
        // An empty pinned key is refused before any signature check.
        Assert.Contains("No signing key is pinned", Refusal(() => SealedPackage.VerifyHeader(package, [], Crypto)));
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Contains("does not verify", Refusal(() => SealedPackage.Open(package, grantKey, stranger.ExportSubjectPublicKeyInfo(), Crypto)));
        var headerTampered = (byte[])package.Clone();
        // XOR with 0x20 flips the ASCII case bit of the first 'A' byte in the package; the test
        // relies on that byte lying inside the signed header.
        headerTampered[Array.IndexOf(headerTampered, (byte)'A')] ^= 0x20;
        Assert.Contains("does not verify", Refusal(() => SealedPackage.Open(headerTampered, grantKey, pinned, Crypto)));
        var bodyTampered = (byte[])package.Clone();
        // The last 16 bytes are the tag, so index ^20 lies four bytes before it, inside the body
        // ciphertext; the header still verifies and only decryption fails.
        bodyTampered[^20] ^= 1;
        Assert.Contains("tampered", Refusal(() => SealedPackage.Open(bodyTampered, grantKey, pinned, Crypto)));
        // A different grant key cannot unwrap the package key, which surfaces as a message about a
        // different account.
        Assert.Contains("different account", Refusal(() => SealedPackage.Open(package, RandomNumberGenerator.GetBytes(32), pinned, Crypto)));
        // The key's length is checked first, so a 16-byte key is refused by size alone.
        Assert.Contains("must be 32 bytes", Refusal(() => SealedPackage.UnwrapPackageKey(header, new byte[16], Crypto)));
    }

    /// <summary>
    /// Feeds Parse frames that fail at successive stages, then checks header edge cases and the
    /// image map's leniency.
    /// </summary>
    [Fact]
    public void Sealed_headers_and_bundles_refuse_malformed_input()
    {
        string Refusal(byte[] package) => Assert.Throws<SealedPackageException>(() => SealedPackage.Parse(package)).Message;
        Assert.Contains("bad magic", Refusal(Encoding.ASCII.GetBytes("NOPE!12345")));
        // Magic followed by format byte 2: the version byte is checked before any length is read.
        Assert.Contains("format version 2", Refusal([.. SealedPackage.Magic, 2, 0, 0, 0, 0]));
        // Header length 9 with only one byte after it, so the declared length runs past the end of
        // the data.
        Assert.Contains("header length", Refusal([.. SealedPackage.Magic, 1, 9, 0, 0, 0, 1]));
        // Header length 1 holding '{', signature length 1 holding 7, then exactly 16 bytes for the
        // tag and an empty body; the frame is complete, so the failure is the JSON.
        Assert.Contains("not JSON", Refusal([.. SealedPackage.Magic, 1, 1, 0, 0, 0, (byte)'{', 1, 0, 0, 0, 7, .. new byte[16]]));
        // The same frame with 15 trailing bytes is too short for the tag, and this length check
        // fires before the header is parsed.
        Assert.Contains("before its body tag", Refusal([.. SealedPackage.Magic, 1, 1, 0, 0, 0, (byte)'{', 1, 0, 0, 0, 7, .. new byte[15]]));
        Assert.Contains("kind is missing", Assert.Throws<SealedPackageException>(() => SealedHeader.FromJson("""{"product":{},"versions":[{"n":0}],"grant":{},"wrap":{},"body":{}}"""u8)).Message);
        Assert.Contains("not a zip", Assert.Throws<SealedPackageException>(() => SealedBundle.Read([1, 2, 3])).Message);

        // Every version yanked: the header still names the highest it carries.
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Version 1 is marked yanked; Parse reads no key, so the grant key plays no part here.
        var package = Seal(SealedBundleZip(new ModuleDefinition(), new PackageImage { Bytes = [1] }), new byte[32], signer, yanked: true);
        // Unlike ModuleVersions.Latest, which returns null when every version is yanked, the
        // header's Latest still gives version 1.
        Assert.Equal(1, SealedPackage.Parse(package).Header.Latest.N);

        // The image map skips entries it cannot use rather than throwing.
        var sha = new string('a', 64);
        // Three entries: an id that is a number rather than a GUID string, a GUID with no sha256,
        // and a GUID with an upper-case hash.
        var images = BundleImage.ReadMap($$"""{"images":[{"id":5,"sha256":"{{sha}}"},{"id":"{{Guid.Empty}}"},{"id":"{{Guid.Empty}}","sha256":"{{sha.ToUpperInvariant()}}"}]}""");
        // Only the third survives, with its hash stored in lower case and its missing name as an
        // empty string.
        Assert.Equal([new BundleImage(Guid.Empty, "", sha)], images);
        // A JSON array instead of an object gives an empty map rather than an error.
        Assert.Empty(BundleImage.ReadMap("[1]"));
    }
}
