/*
 * Builds the Rich song that most core tests share and provides AppliesAndReverts, which checks an
 * edit by comparing the serialized song before Apply and after Revert.
 */
using Selbevex.Core;

namespace Selbevex.Tests.Core;

/// <summary>Songs the tests build in code.</summary>
internal static class SongFiles
{
    /// <summary>A master, an instrument channel with a pattern clip, automation, a sample clip and a module definition.</summary>
    public static Song Rich()
    {
        // The factory's first channel is used as the master. Lead is added last, at index 1, and
        // tests look it up by that index.
        var song = NewSongFactory.Build(new NewSongSettings { Name = "Rich", Bpm = 128 });
        var master = song.Channels[0];
        var pattern = new Pattern { Name = "Lead", LengthBars = 1 };
        // Two notes, the second bending up two semitones over its one-beat length, so note and
        // bend data both pass through serialization.
        pattern.Notes.Add(new Note { Pitch = 60, StartBeats = 0, LengthBeats = 1, Velocity = 0.8f });
        pattern.Notes.Add(new Note
        {
            Pitch = 64, StartBeats = 2, LengthBeats = 1,
            Bend = [new BendVertex { Beats = 0, Semitones = 0 }, new BendVertex { Beats = 1, Semitones = 2 }],
        });
        song.Patterns.Add(pattern);
        var definition = new ModuleDefinition { Name = "Tone", MaxVoices = 4, Category = "Synth" };
        definition.Components.Add(new ModuleInstance { ModuleTypeId = "gen.wave", Name = "osc" });
        song.ModuleDefinitions.Add(definition);
        var entry = new WaveBankEntry { Name = "hit", Pcm = [1, 2, 3, 4], SourceLengthFrames = 1 };
        song.WaveBank.Entries.Add(entry);
        var lead = new Channel { Name = "Lead", ParentId = master.Id };
        // The generator links to the module definition through SourceDefinitionId and does not
        // copy its components.
        lead.Chain.Add(new ChainDevice { Name = "Tone", Kind = ChainDeviceKind.Generator, SourceDefinitionId = definition.Id });
        lead.Clips.Add(new LoopClip { PatternId = pattern.Id, Bar = 0 });
        // A sample clip at bar 2 referring to the wave bank entry by Id, with 192 region ticks,
        // next to the pattern clip at bar 0.
        lead.Clips.Add(new LoopClip { Bar = 2, Sample = new SampleClipSource { EntryId = entry.Id, RegionTicks = 192 } });
        lead.AutomationLanes.Add(new AutomationLane
        {
            ParamId = "volume",
            Points = [new AutomationPoint { Beats = 0, Value = 0.2f }, new AutomationPoint { Beats = 4, Value = 0.9f, Shape = AutomationShape.Hold }],
        });
        song.Channels.Add(lead);
        return song;
    }

    /// <summary>Applies the edit, runs the checks on the changed song, reverts, and asserts the song is as it was.</summary>
    public static void AppliesAndReverts(Song song, IEdit edit, Action<Song> applied)
    {
        // The comparison is on serialized text, so any difference the serializer writes out, even
        // in order, fails the test.
        var before = SongSerializer.Serialize(song);
        edit.Apply(song);
        // The checks see the song between Apply and Revert. A check that changes the song will
        // make the final comparison fail.
        applied(song);
        edit.Revert(song);
        Assert.Equal(before, SongSerializer.Serialize(song));
    }
}
