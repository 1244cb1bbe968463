/*
 * Writes a legacy pack from path-named entries, reads it back, and catalogues it two ways: from
 * the open pack and from its parsed table of contents. The two views must agree on loop ids and
 * paths. Along the way the test checks the naming rules for codes, folders, loop files and pack
 * files, the parsing of pack names, the SHA-512 checksum and the loop id builders.
 */
using System.Security.Cryptography;
using System.Text;
using Selbevex.Audio.WavPack;
using Selbevex.Legacy.Packs;

namespace Selbevex.Tests.Legacy;

public class LegacyPackTests
{
    static readonly Guid Product = Guid.Parse("5a1e0000-aaaa-4bbb-8ccc-123456000000");

    [Fact]
    public void A_written_pack_reads_back_catalogues_and_is_named_and_checksummed()
    {
        // Folder and file names as the naming rules make them: "djv3_bass/01_Deep-Jungle~Some-One/000_Wobble.wv".
        string code = LegacyPackNaming.ShortCode("Deep Jungle Vol 3");
        string folder = LegacyPackNaming.TypeFolder(code, LegacyPackNaming.LegacyTypeFor("Bass"))
                      + "/" + LegacyPackNaming.LoopPackFolder(1, "Deep Jungle", "Some One");
        Assert.Equal("djv3_bass/01_Deep-Jungle~Some-One", folder);
        byte[] loop = WavPackEncoder.Encode(new short[] { 1, 2, 3 }, null);
        // The bass group names its loops in order in loopNames.txt; the sfx group has no such
        // file, so its loop's ".inf" gives the name and the "~Ann" suffix gives the author.
        var entries = new Dictionary<string, byte[]>
        {
            [folder + "/" + LegacyPackNaming.LoopFileName(0, "Wobble")] = loop,
            [folder + "/" + LegacyPackNaming.LoopFileName(1, "Big Kick-2")] = loop,
            [folder + "/loopNames.txt"] = Encoding.UTF8.GetBytes("Wobble One\nKick Two"),
            [folder + "/packImage.png"] = [9, 9],
            ["djv3_sfx/02_Noise~Bob/000_Hiss~Ann.wv"] = loop,
            ["djv3_sfx/02_Noise~Bob/000_Hiss~Ann.inf"] = Encoding.UTF8.GetBytes("Tape Hiss"),
        };
        using var written = new MemoryStream();
        LegacyPackWriter.Write(written, entries, padTocTo: 2000);
        byte[] bytes = written.ToArray();

        using var pack = new LegacyPackFile(new MemoryStream(bytes));
        // Loop file names take a three-digit index and turn spaces and hyphens into underscores.
        Assert.Equal(loop, pack.GetBytes(folder + "/001_Big_Kick_2.wv"));
        Assert.Equal(new[] { "Wobble One", "Kick Two" }, pack.ReadAllLines(folder + "/loopNames.txt"));
        // Only the two top-level type folders are listed.
        Assert.Equal(new[] { "djv3_bass", "djv3_sfx" }, pack.GetFolders(""));

        var channels = LegacyPackLibrary.ProcessPack(pack, "Deep", Product);
        var bass = channels[0];
        // Bass is channel type id 2; the sfx channel checked below is 5.
        Assert.Equal(("bass", 2), (bass.ChannelType, bass.ChannelTypeId));
        var group = bass.Packs.Single();
        Assert.Equal((1, "Deep Jungle", "Some One", folder + "/packImage.png"), (group.PackNum, group.Name, group.Author, group.PackImagePath));
        Assert.Equal(new[] { "Wobble One", "Kick Two" }, group.Loops.Select(l => l.Name));
        // A legacy loop id comes from the product, the pack number and the loop index; the better
        // id adds the channel type id.
        Assert.Equal(GuidBuilder.Build(Product, 1, 1), group.Loops[1].Id);
        Assert.Equal(GuidBuilder.BetterIdFromLegacyId(group.Loops[1].Id, 2), group.Loops[1].BetterId);
        // A loop's ".inf" names it even in a group without a loopNames file.
        Assert.Equal(("Tape Hiss", "Ann", 5), (channels[1].Packs[0].Loops[0].Name, channels[1].Packs[0].Loops[0].Author, channels[1].ChannelTypeId));

        // The listing view of the same table of contents finds the same loops, named from their files.
        var toc = LegacyPackToc.ParseTocRegion(bytes[8..(8 + BitConverter.ToInt32(bytes, 0))]);
        var listed = LegacyPackLibrary.ProcessPack(toc, "Deep", Product)[0].Packs[0].Loops;
        Assert.Equal(group.Loops.Select(l => (l.Id, l.Path)), listed.Select(l => (l.Id, l.Path)));
        // The listing view does not read loopNames.txt, so it names the loop from its file, with
        // underscores turned back into spaces.
        Assert.Equal("Big Kick 2", listed[1].Name);

        string name = LegacyPackNaming.PackFileName("Deep Jungle: Vol 3", Product);
        // The colon is dropped, spaces become underscores, and a double underscore separates the
        // product id.
        Assert.Equal($"Deep_Jungle_Vol_3__{Product}.toc", name);
        Assert.Equal(("Deep Jungle Vol 3", Product), (LegacyPackLibrary.ParsePackFileName(name).Name, LegacyPackLibrary.ParsePackFileName(name).Id));
        // The checksum is the uppercase hex SHA-512 of the whole pack.
        Assert.Equal(Convert.ToHexString(SHA512.HashData(bytes)), LegacyPackNaming.ChecksumOf(bytes));
        Assert.EndsWith("2001001", GuidBuilder.Build(Product, 1, 1, 2).ToString());
    }
}
