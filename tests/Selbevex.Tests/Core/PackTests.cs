/*
 * Covers loop packs and content packs. PackSong builds a pack-source song with a "Bass" group, an
 * instrument and a four-bar pattern. The first test carries that pack through building, importing
 * into the rich song, a version-2 update offer, a dismissal and a second loop import, and ends by
 * reverting the import and comparing the serialized song with where it started. The second test
 * breaks the build rules one at a time and matches the problem messages. The third writes a
 * content pack into a zip and hashes a temporary folder into a content manifest.
 */
using System.IO.Compression;
using System.Text;
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class PackTests
{
    /// <summary>
    /// Applies the group edit before adding anything else, so the instrument is parented to
    /// song.Channels[1] as the list stands after that edit.
    /// </summary>
    private static (Song Pack, Channel Instrument, Pattern Pattern) PackSong()
    {
        var song = NewSongFactory.Build(new NewSongSettings { Name = "Basses", Bpm = 120 });
        var group = LoopPackBuild.AddGroupEdit(song, "Bass", out _);
        group.Apply(song);
        // "bass" is refused although "Bass" differs only in case, so group names are compared
        // without regard to case.
        Assert.Null(LoopPackBuild.AddGroupEdit(song, "bass", out var reason));
        Assert.Equal("This pack already has a bass group.", reason);
        var pattern = new Pattern { Name = "Sub", LengthBars = 4, Notes = [new Note { Pitch = 36, LengthBeats = 2 }] };
        song.Patterns.Add(pattern);
        var instrument = new Channel { Name = "Synth", ParentId = song.Channels[1].Id, Clips = [new LoopClip { PatternId = pattern.Id, LengthBars = 4 }] };
        song.Channels.Add(instrument);
        return (song, instrument, pattern);
    }

    [Fact]
    public void A_loop_pack_builds_imports_and_updates_a_song()
    {
        var (pack, instrument, pattern) = PackSong();
        var built = LoopPackBuild.Plan(pack);
        Assert.True(built.Ok);
        var manifest = built.Pack.Manifest;
        // The manifest starts at version 1, stores the group type in lower case, and names the
        // loop after its pattern with its four bars.
        Assert.Equal((1, "bass", "Sub", 4.0), (manifest.Version, manifest.Groups.Single().Type, manifest.Loops.Single().Name, manifest.Loops.Single().Bars));
        // A deep clone, so the version-2 changes made to pack further down do not leak into the
        // version-1 baseline.
        var v1 = new LoopPackContents { Manifest = manifest, PackSong = SongSerializer.DeepClone(pack) };

        // Importing the loop brings the group folder, the instrument and the pattern, as one undoable edit.
        var song = SongFiles.Rich();
        var loop = manifest.Loops.Single();
        // Imports the only loop at bar 2. The refusal reason is dropped because this plan is
        // expected to succeed.
        var import = LoopPackImport.Plan(song, manifest, v1.PackSong, loop.Id, 2, out _);
        // The final check compares with this text after import.Revert, even though the dismiss
        // edit applied later is never reverted on its own.
        var before = SongSerializer.Serialize(song);
        import.Apply(song);
        // The upper-case "BASS" still finds the folder, so group lookup ignores case.
        var folder = LoopPackImport.FindGroupFolder(song, manifest.Id, "BASS");
        var copy = LoopPackImport.FindInstrument(song, manifest.Id, instrument.Id);
        // The copied instrument sits under the group folder, its clip starts at the requested bar
        // 2, and it keeps the pack pattern's Id.
        Assert.Equal((folder.Id, 2, pattern.Id), (copy.ParentId, copy.Clips.Single().Bar, copy.Clips.Single().PatternId));
        Assert.True(folder.Pack.Locked);
        // The same loop at bar 4 is refused because it is already placed in the song. An unknown
        // loop Id is refused as well.
        Assert.Null(LoopPackImport.Plan(song, manifest, v1.PackSong, loop.Id, 4, out var busy));
        Assert.Contains("already playing at bar 4", busy);
        Assert.Null(LoopPackImport.Plan(song, manifest, v1.PackSong, Guid.NewGuid(), 9, out _));

        // Version 2 changes the pattern and adds a loop: the song is offered both, takes the pattern, or dismisses.
        (pack.PackSource.Version, pack.PackSource.Slots) = (1, built.Slots);
        pattern.Notes[0].Pitch = 38;
        pack.Patterns.Add(new Pattern { Name = "Wobble", LengthBars = 4 });
        instrument.Clips.Add(new LoopClip { PatternId = pack.Patterns[^1].Id, Bar = 4, LengthBars = 4 });
        // Unlike v1, this wraps the live pack song, which already carries the pitch change and the
        // added "Wobble" pattern.
        var v2 = new LoopPackContents { Manifest = LoopPackBuild.Plan(pack).Pack.Manifest, PackSong = pack };
        var update = LoopPackUpdate.Plan(song, v2, v1);
        // BaselineKnown is true because the v1 contents are passed in as the baseline.
        Assert.Equal((1, 2, true), (update.FromVersion, update.ToVersion, update.BaselineKnown));
        // Changes come back with the new loop first, then the pattern. Neither is Touched, because
        // the imported pattern has not been edited in the song.
        Assert.Equal([(PackChangeKind.NewLoop, "Wobble", false), (PackChangeKind.Pattern, "Sub", false)], update.Changes.Select(c => (c.Kind, c.Name, c.Touched)));
        var apply = LoopPackUpdate.ApplyEdit(song, update, v2);
        SongFiles.AppliesAndReverts(song, apply, s =>
        {
            // After the update, the pattern pitch is 38 and the folder records pack version 2.
            // Planning again returns null because nothing is left to offer.
            Assert.Equal((38f, 2), (s.Patterns.Single(p => p.Id == pattern.Id).Notes[0].Pitch, folder.Pack.PackVersion));
            Assert.Null(LoopPackUpdate.Plan(s, v2, v1));
        });
        // The dismissal is applied and not reverted, so Plan still returns an update, now marked
        // Dismissed.
        LoopPackUpdate.DismissEdit(song, update).Apply(song);
        Assert.True(LoopPackUpdate.Plan(song, v2, v1).Dismissed);
        // A second loop of the same instrument brings its pattern into the bank, and undoing it takes the filing out again.
        var wobble = LoopPackImport.Plan(song, v2.Manifest, v2.PackSong, v2.Manifest.Loops.Single(l => l.Name == "Wobble").Id, 8, out _)!;
        wobble.Apply(song);
        // Checked on the imported instrument copy, which already holds the first loop.
        Assert.True(PatternBank.Holds(copy, wobble.Pattern!.Id));
        wobble.Revert(song);
        Assert.False(PatternBank.Holds(copy, wobble.Pattern.Id));
        // Editing the imported pattern in the song turns Touched on for the pending Pattern
        // change.
        song.Patterns.Single(p => p.Id == pattern.Id).Notes[0].Velocity = 0.1f;
        Assert.True(LoopPackUpdate.Plan(song, v2, v1).Changes.Single(c => c.Kind == PackChangeKind.Pattern).Touched);
        import.Revert(song);
        Assert.Equal(before, SongSerializer.Serialize(song));
    }

    [Fact]
    public void Pack_build_rules_refuse_what_a_pack_cannot_hold()
    {
        // The rich song is not a pack source, so building it is refused.
        Assert.False(LoopPackBuild.Plan(SongFiles.Rich()).Ok);
        var (pack, instrument, pattern) = PackSong();
        // Each setup step here is meant to trip one rule: a hyphenated name, a pattern shorter
        // than its 4-bar clips, a second clip at bar 0, and a name clash that differs only in
        // case.
        pattern.Name = "Sub-1";
        pattern.LengthBars = 2;
        pack.PackSource.ExcludedPatterns.Clear();
        instrument.Clips.Add(new LoopClip { PatternId = pattern.Id, Bar = 0, LengthBars = 1 });
        var other = new Pattern { Name = "sub-1", LengthBars = 4 };
        pack.Patterns.Add(other);
        var second = new Channel { Name = "Keys", ParentId = instrument.ParentId, Clips = [new LoopClip { PatternId = other.Id }] };
        pack.Channels.Add(second);
        // Only the message texts are kept, and each rule is matched by a fragment of its message.
        var problems = LoopPackBuild.Plan(pack).Problems.Select(p => p.Message).ToList();
        Assert.Contains(problems, p => p.Contains("are called \"sub-1\""));
        Assert.Contains(problems, p => p.Contains("hyphen"));
        Assert.Contains(problems, p => p.Contains("is 2 bars"));
        Assert.Contains(problems, p => p.Contains("both sound at bar 0"));
        Assert.False(LoopPackBuild.DemoBelongsToPack(SongFiles.Rich(), pack.PackSource.PackId, out var why));
        Assert.Contains("not from this pack", why);
        // A further group is refused even under a new name.
        Assert.Null(LoopPackBuild.AddGroupEdit(pack, "drums", out _));
    }

    [Fact]
    public void Content_pack_writes_items_art_and_a_manifest_and_content_manifests_hash_folders()
    {
        using var stream = new MemoryStream();
        var entries = new[]
        {
            new ContentPackEntry { Item = new ContentItem { Name = "Warm brass", Format = ".SF2" }, Bytes = [1, 2], Art = [7], ArtFileName = "cover.png" },
            new ContentPackEntry { Item = new ContentItem { Name = "Warm brass", Format = "sf2" }, Bytes = [3] },
            new ContentPackEntry { Item = new ContentItem { Name = "empty" } },
        };
        // Manifest version 0 comes back as 1. The cover takes art/cover.png, so the first item's
        // art, also named cover.png, becomes "cover (2).png". Item paths use the lower-case format
        // without its dot and add " (2)" to the repeated name. The entry with no bytes gets no
        // item.
        var written = ContentPackWriter.Write(stream, new ContentPackManifest { Name = "Horns", Version = 0 }, entries, cover: [9, 9], coverFileName: "cover.png");
        Assert.Equal((1, "art/cover.png"), (written.Version, written.Art));
        Assert.Equal(["items/Warm brass.sf2", "items/Warm brass (2).sf2"], written.Items.Select(i => i.Path));
        // Each item records the SHA-256 of its own bytes: [1, 2] for the first one.
        Assert.Equal(ModuleBundle.Sha256Hex([1, 2]), written.Items[0].Sha256);
        Assert.Equal("art/cover (2).png", written.Items[0].Art);
        using var zip = new ZipArchive(new MemoryStream(stream.ToArray()));
        // No zip entry name appears twice, and the manifest is written as the last entry.
        Assert.Equal(zip.Entries.Count, zip.Entries.Select(e => e.FullName).Distinct().Count());
        Assert.Equal("manifest.json", zip.Entries[^1].FullName);
        Assert.Equal(7, zip.GetEntry("art/cover (2).png").Open().ReadByte());
        // ".EZSF" reduces to the base "sf2", and extensions are lower-cased. A list accepting sf2
        // takes an ezsf item, but a list accepting only ezsf does not take sf2.
        Assert.Equal(("sf2", "sfz", true, false), (ContentFormats.BaseOf(".EZSF"), ContentFormats.FromExtension("Piano.SFZ"), ContentFormats.Accepts(["sf2"], "ezsf"), ContentFormats.Accepts(["ezsf"], "sf2")));

        // A real temporary folder, deleted along with its contents in finally even if an assertion
        // fails.
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            // Written with CRLF; the expected hash is over the LF text "x\ny", so line endings are
            // normalized before hashing.
            File.WriteAllText(Path.Combine(dir.FullName, "a.fx"), "x\r\ny");
            Directory.CreateDirectory(Path.Combine(dir.FullName, "bin"));
            File.WriteAllText(Path.Combine(dir.FullName, "bin", "skip.png"), "z");
            File.WriteAllText(Path.Combine(dir.FullName, ContentManifest.FileName), "old");
            // The bin folder and the old manifest file are left out, so the result is the single
            // line "hash  a.fx" ending in LF.
            var lf = ContentManifest.Compute(dir.FullName);
            Assert.Equal(ModuleBundle.Sha256Hex(Encoding.UTF8.GetBytes("x\ny")) + "  a.fx\n", lf);
        }
        finally { dir.Delete(true); }
    }
}
