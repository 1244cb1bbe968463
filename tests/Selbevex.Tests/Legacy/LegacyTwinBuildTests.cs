/*
 * Builds a legacy twin of a one-loop native pack from the ringing test song, opens the resulting
 * table of contents as a legacy pack, and decodes the loop's WavPack file to check its length and
 * channel count.
 */
using Selbevex.Audio.WavPack;
using Selbevex.Core;
using Selbevex.Legacy.Packs;
using Selbevex.Tests.Audio;

namespace Selbevex.Tests.Legacy;

public class LegacyTwinBuildTests
{
    [Fact]
    public void A_native_loop_pack_is_rendered_into_a_legacy_pack()
    {
        var (song, channel, pattern) = RenderLoopTwinTests.RingingPack();
        var loop = new LoopPackLoop { Id = Guid.NewGuid(), Ordinal = 0, Name = "Ring", Group = "bass", ChannelId = channel.Id, PatternId = pattern.Id };
        var manifest = new LoopPackManifest
        {
            Name = "Twin Test", Author = "Ann", LegacyProductId = Guid.NewGuid(),
            Groups = { new LoopPackGroup { Type = "bass", Name = "Low" } },
            Loops = { loop },
        };

        var twin = LegacyTwinBuild.BuildFrom(manifest, song);

        // Any problems are joined into the failure message.
        Assert.True(twin.Ok, string.Join("; ", twin.Problems.Select(p => p.ToString())));
        using var pack = new LegacyPackFile(new MemoryStream(twin.Toc!));
        // Paths maps each manifest loop id to its file in the pack.
        var decoder = new WavPackDecoder(pack.GetBytes(twin.Paths[loop.Id]));
        Assert.Equal((4 * 88_200, 2), (decoder.SampleCount, decoder.Channels));
        // The build writes a legacy loop id back onto the manifest loop.
        Assert.NotEqual(Guid.Empty, loop.LegacyLoopId);
    }
}
