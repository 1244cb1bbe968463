/*
 * Builds a legacy save with Newtonsoft.Json, reads it both plain and compressed, and imports it
 * into the current song model. It checks channels, clips, trigger effects, automation, the wave
 * bank and the master limiter, then that the import survives a save and load and that a renderer
 * can play it. The last test finds the pack product codes the save needs and strips the channels
 * of a chosen code.
 */
using Newtonsoft.Json;
using Selbevex.Audio;
using Selbevex.Core;
using Selbevex.Legacy;
using Selbevex.Legacy.Model;
using Selbevex.Legacy.Packs;

namespace Selbevex.Tests.Legacy;

public class LegacySongTests
{
    static readonly Guid Product = Guid.Parse("5a1e0000-aaaa-4bbb-8ccc-123456000000");
    static readonly Guid LongLoopProduct = Guid.Parse("0FF733A5-10BA-4542-A28D-D598EDB7078C");
    /// <summary>
    /// Loop 3 of pack 1 in the test product, and loop 5 of pack 2 in the long-loop product.
    /// </summary>
    static readonly Guid BassLoop = GuidBuilder.Build(Product, 1, 3);
    static readonly Guid BreakLoop = GuidBuilder.Build(LongLoopProduct, 2, 5);

    /// <summary>A legacy save as the old program wrote it: a master, a bass channel (from the
    /// "he" pack, two clips of one loop, trigger effects and automation) and a breaks channel.</summary>
    static string SongJson()
    {
        // The format names the pack file with its product id and ends with the channel type
        // "he_bass".
        var bass = new LegacyChannel { Position = 1, ChannelFormat = $"Packs\\Deep__{Product}.toc\\he_bass", RedFilter = FilterKind.HighPass, Mixer = 0.5f };
        var block = new LegacyBlockData { Pack = Product, Loop = BassLoop };
        // A trigger effect on slice 2 and an automation segment with a trick, both checked after
        // import.
        block.SliceModel[2].TriggerFx.Add(new LegacyTriggerFxData { Id = 7, Param = 3 });
        block.AutomationSystem[1].Automation[0] = new LegacyAutomationData { Start = 0.2f, End = 0.9f, TrickSystem = { Type = 2, Speed = 8 } };
        bass.Blocks[0] = block;
        // A second clip of the same loop, at bar 4.
        bass.Blocks[4] = new LegacyBlockData { Pack = Product, Loop = BassLoop };
        var breaks = new LegacyChannel { Position = 2, Name = "Drums", ChannelFormat = "x/20_breaks" };
        breaks.Blocks[2] = new LegacyBlockData { Pack = LongLoopProduct, Loop = BreakLoop };
        // The channels are saved out of position order.
        var song = new LegacySongData
        {
            UID = Guid.NewGuid(), Name = "Old", Author = "Me", BPM = 140, SongLength = 16, Normalize = true,
            PitchEngineName = "RubberBand",
            Channels = [breaks, new LegacyChannel { IsMaster = true, Position = 0, Name = "Master", ChannelFormat = "master" }, bass],
        };
        return JsonConvert.SerializeObject(song);
    }

    [Fact]
    public void A_legacy_song_reads_from_plain_and_from_compressed_json()
    {
        string json = SongJson();
        var plain = LegacySongReader.Parse(json);
        // Funzip.Zip gives text, and Load reads that text from a stream.
        var zipped = LegacySongReader.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Funzip.Zip(json))));

        // Serialising both reads compares every field of the two.
        Assert.Equal(JsonConvert.SerializeObject(plain), JsonConvert.SerializeObject(zipped));
        Assert.Equal(("Old", 140, 3), (zipped.Name, zipped.BPM, zipped.Channels.Count));
        // The reader keeps the saved order, so the bass channel is still third.
        Assert.Equal(7, zipped.Channels[2].Blocks[0].SliceModel[2].TriggerFx[0].Id);
        Assert.Equal(Product, LegacySongReader.GetPackProductId(zipped.Channels[2].ChannelFormat));
        // A JSON null is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => LegacySongReader.Parse("null"));
    }

    [Fact]
    public void An_imported_song_has_its_channels_clips_effects_lanes_waves_and_a_limiter_and_saves()
    {
        // The lookup names the "he_bass" channel; other types get null.
        var song = LegacySongImporter.Import(LegacySongReader.Parse(SongJson()), name => name == "he_bass" ? "Deep Bass" : null);

        Assert.Equal(SongOrigin.Edit, song.Origin);
        // Import orders channels by position, and the bass channel takes the looked-up name.
        Assert.Equal(new[] { "Master", "Deep Bass", "Drums" }, song.Channels.Select(c => c.Name));
        var master = song.Channels[0];
        Assert.Equal(LegacyLimiterStaging.TwoTaps, LegacyLimiterModule.ReadFrom(master).Staging);
        var bass = song.Channels[1];
        Assert.Equal((FilterKind.HighPass, 0.5f, "he_bass"), (bass.RedFilter, bass.MixerVolume, bass.SourceChannelType));
        Assert.Equal(new[] { 0, 4 }, bass.Clips.Select(c => c.Bar));
        var clip = bass.Clips[0];
        // The extra 2 matches the bass channel type id seen in the pack tests.
        Assert.Equal(GuidBuilder.Build(Product, 1, 3, 2), clip.BetterLoopId);
        // Slice 2's trigger effect lands in quarter 2.
        Assert.Equal((7, 3), (clip.QuarterTriggerFx[2].Single().EffectId, clip.QuarterTriggerFx[2].Single().Param));
        var segment = clip.Automation[1].Segments[0];
        Assert.Equal((0.2f, 0.9f, 2, 8f), (segment.Start, segment.End, (int)segment.Trick.Type, segment.Trick.Speed));

        // One entry per distinct loop, counted per channel type; the breaks loop is a long loop.
        Assert.Equal(new[] { ("he_bass 1", 0), ("20_breaks 1", 432000) },
            song.WaveBank.Entries.Select(e => (e.Name, e.SourceLengthFrames)));
        // The bass loop used twice yields one entry, and every entry is normalised, matching the
        // save's Normalize setting.
        Assert.All(song.WaveBank.Entries, e => Assert.True(e.Normalize));

        // Round trip through the song serializer.
        var back = SongSerializer.Deserialize(SongSerializer.Serialize(song));
        Assert.True(LegacyLimiterModule.IsLimiter(back.Channels[0].Chain.Single()));
        Assert.Equal(7, back.Channels[1].Clips[0].QuarterTriggerFx[2].Single().EffectId);
        Assert.Equal(song.WaveBank.Entries[1].LoopId, back.WaveBank.Entries[1].LoopId);

        // The renderer plays the loaded song and asks for the loops its clips name.
        var renderer = new NaiveSongRenderer(back, 44_100, false);
        // Plays from 0 and renders 1024 stereo frames into an interleaved buffer.
        renderer.Play(0);
        var block = new float[2 * 1024];
        renderer.Render(block, 1024);
        // No loop audio is loaded, yet the clip's loop is requested and the output stays finite.
        Assert.Contains(clip.BetterLoopId!.Value, renderer.NeededLoops);
        Assert.All(block, s => Assert.True(float.IsFinite(s)));
    }

    [Fact]
    public void The_packs_a_song_needs_are_found_and_their_channels_stripped()
    {
        var song = LegacySongReader.Parse(SongJson());

        // One code for each pack-backed channel; the master adds none.
        Assert.Equal(new[] { "em20", "emhe" }, LegacyPackRequirements.RequiredProductCodes(song));
        var formats = LegacyPackRequirements.FormatsForCodes(song, new HashSet<string> { "emhe" });
        // Only the bass channel has the "emhe" code, so one channel is removed.
        Assert.Equal(1, LegacyPackRequirements.RemoveChannels(song, formats));
        Assert.DoesNotContain(song.Channels, c => c.ChannelFormat?.EndsWith("he_bass") == true);
        Assert.Equal(2, song.Channels.Count);
    }
}
