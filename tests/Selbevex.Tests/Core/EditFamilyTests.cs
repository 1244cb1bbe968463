/*
 * Checks that one edit of each family changes the rich song as its assertion expects, and that
 * reverting it gives back the same serialized song. All the edits run one after another on a
 * single song, so later steps depend on changes made directly rather than through edits, such as
 * the added "Group" channel and the clip's tick. The last two checks call Apply and Revert by
 * hand: one to inspect the pattern bank, and one to show that a graph swap replays its own
 * snapshots.
 */
using Selbevex.Core;
using Selbevex.Core.Editing;

namespace Selbevex.Tests.Core;

public class EditFamilyTests
{
    [Fact]
    public void One_edit_of_each_family_applies_as_described_and_reverts()
    {
        var song = SongFiles.Rich();
        var master = song.Channels[0];
        var lead = song.Channels[1];
        // The Rich song's only pattern, "Lead". Its name and notes are what the rename and
        // add-note edits change.
        var pattern = song.Patterns[0];

        SongFiles.AppliesAndReverts(song, new SetChannelVolumeEdit(lead.Id, lead.MixerVolume, 0.1f), s => Assert.Equal(0.1f, s.Channels[1].MixerVolume));
        var bus = new Channel { Name = "Bus" };
        // The new channel is given no ParentId, yet after applying it the test expects the master
        // as its parent.
        SongFiles.AppliesAndReverts(song, new AddChannelEdit(bus), s => Assert.Equal(master.Id, s.Channels.Single(c => c.Name == "Bus").ParentId));
        // Added outside any edit, so it stays for the rest of the test and becomes part of every
        // later baseline. It lands at index 2 after the master and Lead.
        song.Channels.Add(new Channel { Name = "Group", ParentId = master.Id });
        var group = song.Channels[2];
        // Looks Lead up by name rather than by index, so the check does not depend on where the
        // reparented channel ends up in the list.
        SongFiles.AppliesAndReverts(song, new ReparentChannelEdit(lead.Id, group.Id, 0), s => Assert.Equal(group.Id, s.Channels.Single(c => c.Name == "Lead").ParentId));
        SongFiles.AppliesAndReverts(song, new AddChainDeviceEdit(lead.Id, new ChainDevice { Name = "Gain", Kind = ChainDeviceKind.Effect }),
            s => Assert.Equal("Gain", s.Channels[1].Chain.Last().Name));
        SongFiles.AppliesAndReverts(song, new AddNoteEdit(pattern.Id, new Note { Pitch = 67, StartBeats = 3, LengthBeats = 0.5 }),
            s => Assert.Contains(s.Patterns[0].Notes, n => n.Pitch == 67));
        SongFiles.AppliesAndReverts(song, new RenamePatternEdit(pattern.Id, pattern.Name, "Hook"), s => Assert.Equal("Hook", s.Patterns[0].Name));
        // The pattern clip Rich placed at bar 0. The edit moves it to bar 3 on the same channel.
        var clip = lead.Clips[0];
        SongFiles.AppliesAndReverts(song, new MoveClipEdit(clip.Id, lead.Id, 0, lead.Id, 3),
            s => Assert.Equal(3, s.Channels[1].Clips[0].Bar));
        SongFiles.AppliesAndReverts(song, new AddAutomationLaneEdit(lead.Id, new AutomationLane { ParamId = "pan" }),
            s => Assert.Contains(s.Channels[1].AutomationLanes, l => l.ParamId == "pan"));
        SongFiles.AppliesAndReverts(song, new AddSendEdit(lead.Id, new ChannelSend { TargetChannelId = group.Id }),
            s => Assert.Equal(group.Id, s.Channels[1].Sends.Single().TargetChannelId));
        SongFiles.AppliesAndReverts(song, new AddWaveBankEntryEdit(new WaveBankEntry { Name = "snare" }),
            s => Assert.Contains(s.WaveBank.Entries, e => e.Name == "snare"));
        SongFiles.AppliesAndReverts(song, new AddContentRefEdit(new ContentRef { PackId = Guid.NewGuid(), ItemId = Guid.NewGuid(), Name = "kit" }),
            s => Assert.Contains(s.Content, c => c.Name == "kit"));
        // A clip placed off the bar goes back to its tick; a placed pattern clip leaves the bank as it found it.
        clip.StartTick = 40;
        // With StartTick at 40, the move resets it to -1. Revert must bring back 40, because
        // AppliesAndReverts compares the whole serialized song.
        SongFiles.AppliesAndReverts(song, new MoveClipEdit(clip.Id, lead.Id, 0, lead.Id, 3), s => Assert.Equal(-1, s.Channels[1].Clips[0].StartTick));
        var hook = new Pattern { Name = "Hook" };
        // The hook pattern is never added to song.Patterns; the edit is handed the pattern itself
        // along with a clip that refers to it.
        var place = new AddPatternClipEdit(lead.Id, hook, new LoopClip { PatternId = hook.Id, Bar = 4 });
        place.Apply(song);
        Assert.True(PatternBank.Holds(lead, hook.Id));
        place.Revert(song);
        Assert.False(PatternBank.Holds(lead, hook.Id));
        // A graph swap keeps its snapshots as captured when the device's lists change between undo and redo.
        var tone = lead.Chain[0];
        var after = DeviceGraphLevel.Snapshot(tone);
        after.Components.Add(new ModuleInstance { ModuleTypeId = "gen.wave", Name = "sub" });
        // Both snapshots are taken before Apply. The "before" list holds the device's current
        // graph and the "after" list holds the same graph plus a "sub" component.
        var swap = new ReplaceNestedGraphEdit(lead.Id, [DeviceGraphLevel.Snapshot(tone)], [after], "swap graph");
        swap.Apply(song);
        // Emptying the live device's list between Apply and Revert means the final Apply can only
        // produce exactly one "sub" if the edit's stored after-snapshot is unaffected by changes
        // to that list.
        tone.Components.Clear();
        swap.Revert(song);
        swap.Apply(song);
        Assert.Equal("sub", Assert.Single(tone.Components).Name);
    }
}
