/*
 * Checks that a rich song survives a SongSerializer round trip and that files from older format
 * versions are migrated on load while newer ones are refused. Also checks that NewSongFactory
 * applies and clamps its settings.
 */
using System.IO;
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class SongSerializerTests
{
    [Fact]
    public void A_song_round_trips_with_its_notes_automation_modules_clips_and_waves()
    {
        var song = SongFiles.Rich();
        var back = SongSerializer.Deserialize(SongSerializer.Serialize(song));

        var lead = back.Channels.Single(c => c.Name == "Lead");
        var notes = back.Patterns.Single().Notes;
        Assert.Equal(new[] { 60f, 64f }, notes.Select(n => n.Pitch));
        Assert.Equal(2f, notes[1].Bend![1].Semitones);
        Assert.Equal(AutomationShape.Hold, lead.AutomationLanes[0].Points[1].Shape);
        Assert.Equal(0.9f, lead.AutomationLanes[0].Points[1].Value);
        var definition = back.ModuleDefinitions.Single();
        Assert.Equal(("Tone", 4, "gen.wave"), (definition.Name, definition.MaxVoices, definition.Components[0].ModuleTypeId));
        Assert.Equal(definition.Id, lead.Chain[0].SourceDefinitionId);
        var sampleClip = lead.Clips.Single(c => c.Sample != null || c.SampleDefinitionId != null);
        // A sample clip either holds its sample or links to a sample definition that
        // SampleClipLinks resolves; either way it must point at the wave bank's one entry.
        Assert.Equal(back.WaveBank.Entries.Single().Id, (sampleClip.Sample ?? SampleClipLinks.Find(back, sampleClip.SampleDefinitionId).Source).EntryId);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, back.WaveBank.Entries[0].Pcm);
    }

    [Fact]
    public void An_older_file_is_migrated_and_a_newer_one_refused()
    {
        var song = SongFiles.Rich();
        // The test expects this clip to be the pattern clip checked below; it is saved as format
        // version 25 with a tempo ratio of 2.
        song.Channels[1].Clips[0].TempoRatio = 2;
        song.FormatVersion = 25;
        var old = SongSerializer.Deserialize(SongSerializer.Serialize(song));
        Assert.Equal(Song.CurrentFormatVersion, old.FormatVersion);
        // Loading the version-25 file stamps the current version and resets the pattern clip's
        // tempo ratio to 1.0.
        Assert.Equal(1.0, old.Channels[1].Clips.Single(c => c.PatternId != null).TempoRatio);

        song.FormatVersion = Song.CurrentFormatVersion + 1;
        // A file one version ahead of the current one throws InvalidDataException instead of
        // loading.
        Assert.Throws<InvalidDataException>(() => SongSerializer.Deserialize(SongSerializer.Serialize(song)));
    }

    [Fact]
    public void A_new_song_follows_its_settings()
    {
        // 500 bpm is above the maximum, so the tempo is clamped to NewSongSettings.MaxBpm.
        var song = NewSongFactory.Build(new NewSongSettings { Name = "Sketch", Bpm = 500, BeatsPerBar = 3 });
        Assert.Equal("Sketch", song.Name);
        Assert.Equal(NewSongSettings.MaxBpm, song.Bpm);
        Assert.Equal(3, song.BeatsPerBar);
        Assert.Equal(NewSongFactory.LengthBars, song.LengthBars);
        // A new song starts with exactly one channel, the master.
        Assert.True(Assert.Single(song.Channels).IsMaster);
    }
}
