/*
 * Checks the arrangement and editing math on songs built by SongFiles.Rich: clipboard areas, group
 * drags, ripple and glue edits, snapping, time selections and piano-roll view math. Channel trees,
 * sends, pattern banks, cache checksums, markers, trick lanes and chain wiring are covered too.
 * Edits are checked through SongFiles.AppliesAndReverts, and the lead's clip list after the ripple
 * check again holds only its two pattern clips at ticks 0 and 192, so the glue works on the song
 * as it was before the ripple.
 */
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class ArrangementTests
{
    [Fact]
    public void Arrangement_copy_paste_drag_ripple_and_glue_run_on_a_song()
    {
        var song = SongFiles.Rich();
        var lead = song.Channels[1];
        var pattern = song.Patterns[0];
        var drums = new Channel { Name = "Drums", ParentId = song.Channels[0].Id };
        song.Channels.Add(drums);
        lead.Clips.Add(new LoopClip { PatternId = pattern.Id, Bar = 1 });
        song.Markers = [new SongMarker { Name = "Verse", Tick = 192, LengthTicks = 384 }, new SongMarker { Name = "Drop", Tick = 768 }];

        // Copy ticks 96..480 over both rows: the pattern clips are trimmed into the area, and paste as fresh clones.
        var area = ClipboardArea.CopyFrom(song, TimeSelection.FromDrag(480, 96, 1, 2));
        Assert.Equal((384, 2, 3), (area.LengthTicks, area.RowCount, area.ClipCount));
        Assert.Equal([(0, 0, 96, 96), (0, 288, 96, 0), (0, 96, 192, 0)], area.Entries.Select(e => (e.RowOffset, e.StartTick, e.LengthTicks, e.SourceTrimTicks)));
        // Pasting at tick 1536 on row 2 adds each entry's start to 1536, giving 1536,
        // 1536+288=1824 and 1536+96=1632. The trim of 96 becomes the clone's ContentOffsetTicks.
        var pasted = area.PlacementsFor(1536, 2, song.Channels.Count);
        Assert.Equal([(2, 1536, 96, 96), (2, 1824, 96, 0), (2, 1632, 192, 0)], pasted.Select(p => (p.Row, p.Clip.StartTick, p.Clip.LengthTicks, p.Clip.ContentOffsetTicks)));
        Assert.All(pasted, p => Assert.DoesNotContain(lead.Clips, c => c.Id == p.Clip.Id));
        // With 3 rows, the area's second row would fall past the last row, so the target covers
        // row 2 only and spans 1536..1920.
        Assert.Equal(TimeSelection.FromDrag(1536, 1920, 2, 2), area.TargetArea(1536, 2, 3));

        // A group drag lands whole or not at all.
        var members = lead.Clips.Where(c => c.PatternId != null).Select(c => new ClipGroupDrag.Member(c, 1, 1, false)).ToList();
        // Moving one row down and 192 ticks right takes the pattern clips at 0 and 192 to 192 and
        // 384 on row 2. A row delta of 2, or a copy that stays on row 1, yields null rather than a
        // partial plan.
        var plan = ClipGroupDrag.Plan(song.Channels, members, 1, 192, copy: false);
        Assert.Equal([(2, 192), (2, 384)], plan.Select(p => (p.ToRow, p.ToStartTick)));
        Assert.Null(ClipGroupDrag.Plan(song.Channels, members, 2, 0, copy: false));
        Assert.Null(ClipGroupDrag.Plan(song.Channels, members, 0, 192, copy: true));
        Assert.Equal(((-1, 1), (0, 1344)), (ClipGroupDrag.RowDeltaRange(members, 3), ClipGroupDrag.TickDeltaRange(members.Select(m => m.Clip), 1536)));

        // Ripple: insert a bar at tick 96 over every row — clips after move, the straddled one splits, markers ride along.
        var edits = new List<IEdit>();
        // This inserts 192 ticks at tick 96 on every row. The clip at 0 splits, and its tail moves
        // from 96 to 96+192=288, while the clip at 192 moves to 384. The markers at 192 and 768
        // ride along to 384 and 960.
        RippleEdits.Add(edits, song, 0, song.Channels.Count - 1, 96, 192);
        SongFiles.AppliesAndReverts(song, new CompositeEdit("insert bar", edits), s =>
        {
            var starts = s.Channels[1].Clips.Where(c => c.PatternId != null).Select(ClipPlacementMath.EffectiveStartTick).Order();
            Assert.Equal([0, 288, 384], starts);
            Assert.Equal([384, 960], s.Markers.Select(m => m.Tick).Order());
        });

        // Glue: the two pattern clips become one pattern holding the notes as heard, as one undo step.
        var clips = lead.Clips.Where(c => c.PatternId != null).ToList();
        Assert.Equal(ClipGlueKind.Patterns, ClipGlue.KindOf(clips));
        var (glued, gluedClip) = ClipGlue.GluePatterns(song, clips);
        Assert.Equal((0, 384), ClipGlue.Span(clips));
        Assert.Equal([0.0, 2, 4, 6], glued.Notes.Select(n => n.StartBeats));
        Assert.Equal("Lead (glued)", glued.Name);
        SongFiles.AppliesAndReverts(song, new CompositeEdit("glue", ClipGlue.PatternGlueEdits(lead, clips, glued, gluedClip)), s =>
            Assert.Equal(glued.Id, s.Channels[1].Clips.Single(c => c.PatternId != null).PatternId));
    }

    [Fact]
    public void Snap_selection_and_view_math_follow_their_rules()
    {
        var edges = ClipSnapMath.EdgesOf([new LoopClip { Bar = 3 }, new LoopClip { StartTick = 100, LengthTicks = 50 }], null);
        Assert.Equal([100, 150, 576, 768], edges);
        // The clip is 200 ticks long, so dropping it at 380 puts its end at 580, near the edge at
        // 576. The start becomes 576 − 200 = 376, and 576 is reported as the edge that caught it.
        Assert.Equal(new ClipSnapMath.SnapResult(376, 576), ClipSnapMath.SnapMove(380, 200, 96, edges, 0.5, false, 0, 10000));
        // With no edges, 250 snaps to the nearest multiple of 96: 288 is 38 away and 192 is 58
        // away.
        Assert.Equal(new ClipSnapMath.SnapResult(288, null), ClipSnapMath.SnapMove(250, 10, 96, [], 0.5, false, 0, 10000));
        // The upper limit of 200 wins over the edge snap.
        Assert.Equal(new ClipSnapMath.SnapResult(200, null), ClipSnapMath.SnapMove(380, 200, 96, edges, 0.5, false, 0, 200));
        // With the true flag, only rounding to a whole tick happens: 250.6 becomes 251.
        Assert.Equal(new ClipSnapMath.SnapResult(251, null), ClipSnapMath.SnapMove(250.6, 10, 96, edges, 0.5, true, 0, 10000));
        Assert.Equal(new ClipSnapMath.SnapResult(150, 150), ClipSnapMath.SnapEdge(155, 96, edges, 1, false, 0, 1000));
        // The bar-aligned start 384 stores as -1 and the unaligned 400 keeps its value. The length
        // 384 from 192 also stores as -1.
        Assert.Equal((-1, 400, -1), (ClipSnapMath.StoredTick(384), ClipSnapMath.StoredTick(400), ClipSnapMath.StoredLengthTicks(384, 192)));
        // A span crossing a bar line claims both bars, as the clip placement rule does.
        Assert.Equal((2, 1), (ClipSnapMath.FootprintBars(190, 10), ClipSnapMath.FootprintBars(0, 10)));

        // Each pair is a clip's start and end checked against the selection 100..300. A clip
        // covering the selection splits, and one that only touches 300 is left alone.
        Assert.Equal([ClipCut.Split, ClipCut.TrimEnd, ClipCut.TrimStart, ClipCut.DeleteWhole, ClipCut.None],
            new[] { (0, 400), (0, 200), (150, 400), (100, 300), (300, 400) }.Select(c => TimeSelectionMath.Classify(c.Item1, c.Item2, 100, 300)));
        Assert.Equal((0, 3), TimeSelectionMath.WholeBarFootprint(100, 400));
        // 96 rounds up to 192 when the first flag is true. A negative tick clamps to 0.
        Assert.Equal((192, 0), (TimeSelectionMath.SnapTick(96, true), TimeSelectionMath.SnapTick(-5, false)));

        // The row width doubles from 20 to 40, and the beat under x=100 stays fixed: it is
        // 4+100/20=9 before and 6.5+100/40=9 after.
        Assert.Equal((6.5, 40f), PianoRollViewMath.ZoomAtX(4, 20, 2, 100, 64, 800, 5, 80));
        Assert.Equal(0, PianoRollViewMath.ClampFirstBeat(3, 16, 800, 40));
        // 360 / 20 = 18 rows, from 57 to 75, which leaves three rows beyond each end of 60..72.
        Assert.Equal((20f, 75), PianoRollViewMath.FitPitchView(60, 72, 360, 8, 30));
        // An empty note list gives the default range 60..84. Pitch 64 with bends of −4 and +2
        // sounds from 60 to 66.
        Assert.Equal((60f, 84f), PianoRollViewMath.SoundingPitchRange([]));
        Assert.Equal((60f, 66f), PianoRollViewMath.SoundingPitchRange([new Note { Pitch = 64, LengthBeats = 1, Bend = [new BendVertex { Beats = 0, Semitones = -4 }, new BendVertex { Beats = 1, Semitones = 2 }] }]));
        // Rows are 20 pixels tall below pitch 60, so y=25 falls in the second row, pitch 59.
        Assert.Equal((59, true, false), (PianoRollViewMath.PitchAtY(25, 60, 20), PianoRollViewMath.NoteTouchesBox(0, 2, 59.7f, 2, 4, 59, 60), PianoRollViewMath.InResizeHandle(17, 100, 100)));
        Assert.Equal((5, 0), (SequencerViewMath.TileCount(4.5, 1), SequencerViewMath.LoopSeamCount(4, 100, 8, 30)));
        Assert.Equal((-2.0, 2.0), NoteGroupMath.ClampGroupDelta([new(2, 4, 3), new(8, 6, 7)], -5, 9, 16, 0, 9));
        Assert.Equal((0.5f, "50%"), (NoteVelocityMath.Offset(0.45f, 0.05f), NoteVelocityMath.Label(0.5f)));

        NoteClipboard.CopyFrom([new Note { StartBeats = 4, LengthBeats = 3, Pitch = 60 }, new Note { StartBeats = 2, LengthBeats = 1, Pitch = 62 }]);
        // The notes span beats 2 to 7: 4+3 is the latest end. The source starts at 2, is 5 beats
        // long, and duplicates start right after it at 7.
        Assert.Equal((2.0, 5.0, 7.0), (NoteClipboard.SourceStartBeats, NoteClipboard.LengthBeats, NoteClipboard.DuplicateStartBeats()));
        // Pasting at −3 clamps the start to 0 and keeps the 2-beat gap. Results come in start
        // order, so pitch 62 comes first.
        Assert.Equal([(0.0, 62f), (2.0, 60f)], NoteClipboard.PasteAt(-3).Select(n => (n.StartBeats, n.Pitch)));
        // NoteClipboard is static, so clearing it keeps its contents from reaching other tests.
        NoteClipboard.Clear();
    }

    [Fact]
    public void Channels_sends_patterns_markers_tricks_and_voices_keep_their_rules()
    {
        var song = SongFiles.Rich();
        var (master, lead) = (song.Channels[0], song.Channels[1]);
        var bus = new Channel { Name = "Bus 1", ParentId = master.Id };
        var orphan = new Channel { Name = "Kit / Bass / Sub", ParentId = Guid.NewGuid() };
        song.Channels.Insert(0, orphan);
        song.Channels.Add(bus);
        lead.ParentId = bus.Id;
        // The orphan's parent does not exist, so the repair moves it. Lead is placed after Bus 1,
        // its new parent, and its depth becomes 2 (Master, Bus 1, Lead).
        Assert.True(ChannelTreeMath.RepairOrder(song));
        Assert.Equal(["Master", "Sub", "Bus 1", "Lead"], song.Channels.Select(ChannelNaming.Spoken));
        Assert.Equal((2, true), (ChannelTreeMath.DepthOf(song.Channels, lead), ChannelTreeMath.IsDescendantOf(song.Channels, lead.Id, bus.Id)));
        Assert.Equal([bus, master], ChannelTreeMath.AncestorsOf(song.Channels, lead));
        Assert.Equal(("Bus 2", "Sub"), (ChannelNaming.NextNumbered(song.Channels, "Bus"), ChannelNaming.ShortName(" Kit / Bass / Sub ")));

        // Sends: no loops, not to the master; level lanes are found by send.
        Assert.True(SendMath.WouldCycle(song, bus.Id, lead.Id));
        Assert.True(SendMath.WouldCycle(song, lead.Id, master.Id));
        Assert.False(SendMath.WouldCycle(song, orphan.Id, bus.Id));
        var send = new ChannelSend { TargetChannelId = bus.Id };
        orphan.Sends.Add(send);
        orphan.AutomationLanes.Add(SendMath.CreateLevelLane(send.Id));
        // Once the orphan sends to the bus, a send back from the bus to the orphan closes a loop.
        Assert.True(SendMath.WouldCycle(song, bus.Id, orphan.Id));
        Assert.Equal((orphan, send), SendMath.Find(song, send.Id));
        Assert.NotNull(SendMath.LevelLane(orphan, send.Id));

        // Pattern banks, faces and render-cache keys.
        var pattern = song.Patterns[0];
        PatternBank.EnsureBanks(song);
        Assert.True(PatternBank.Holds(lead, pattern.Id));
        bus.Clips.Add(new LoopClip { PatternId = pattern.Id });
        Assert.Equal([bus], PatternBank.OtherChannelsPlaying(song, pattern.Id, lead));
        Assert.True(PatternBank.Unfile(lead, pattern.Id));
        Assert.Equal(("Default 2", "Drums"), (PatternBank.UniqueFolderName(lead, " "), PatternBank.UniqueFolderName(lead, " Drums ")));
        Assert.Same(bus, PatternFaces.HomeChannel(song.Channels, pattern.Id));
        // The bus now plays the pattern and is its home channel, so its tail key is the pattern id
        // itself. Lead's tail key differs but maps back to the pattern through ChannelFaceId.
        var face = PatternFaces.TailKey(song.Channels, pattern.Id, lead);
        Assert.Equal(pattern.Id, PatternFaces.ChannelFaceId(face, lead.Id));
        Assert.Equal(pattern.Id, PatternFaces.TailKey(song.Channels, pattern.Id, bus));
        var generator = PatternCacheChecksum.GeneratorDevice(lead);
        var body = PatternCacheChecksum.ComputeBodyChecksum(pattern, generator);
        // A deep clone hashes the same, so the checksum depends on content and not on identity.
        // Changing one velocity below changes it.
        Assert.Equal(body, PatternCacheChecksum.ComputeBodyChecksum(SongSerializer.DeepClone(pattern), generator));
        Assert.NotEqual(body, PatternCacheChecksum.ComputeTailChecksum(body));
        // Song-key stretch of a streamed loop keys apart from the unstretched render.
        var streamed = new WaveBank { Entries = [new WaveBankEntry { LoopId = Guid.NewGuid() }] };
        Assert.NotEqual(PatternCacheChecksum.ComputeBodyChecksum(pattern, generator, streamed),
            PatternCacheChecksum.ComputeBodyChecksum(pattern, generator, streamed, songTimeStretch: true, bankStretchVersion: 1));
        pattern.Notes[0].Velocity = 0.5f;
        Assert.NotEqual(body, PatternCacheChecksum.ComputeBodyChecksum(pattern, generator));

        // Voices: notes sounding on a beat, against the generator's pool.
        lead.Chain[0].MaxVoices = 3;
        Assert.Equal((3, 1, 0), (VoiceDemandMath.Available(lead), VoiceDemandMath.Wanted(lead, song.Patterns, 0, 2.5, 4), VoiceDemandMath.Wanted(lead, song.Patterns, 0, 1.5, 4)));

        // Markers: time order, stepping, sections, ripple.
        song.Markers = [new SongMarker { Name = "B", Tick = 384 }, new SongMarker { Name = "Intro", Tick = 0, LengthTicks = 384 }, new SongMarker { Name = "A", Tick = 0 }];
        Assert.Equal(["Intro", "A", "B"], SongMarkers.Ordered(song).Select(m => m.Name));
        Assert.Equal(("B", "A", "Intro"), (SongMarkers.Next(song, 0).Name, SongMarkers.Previous(song, 384).Name, SongMarkers.SectionAt(song, 100).Name));
        Assert.Equal(("Marker 1", +1), (SongMarkers.DefaultName(song, false), SongMarkers.EdgeAt(song.Markers[1], 380, 10)));
        // The results come in list order. Rippling −192 at 384 moves B from 384 to 192 and
        // shortens Intro's 384 ticks to 192, while A at 0 stays put.
        Assert.Equal([(192, 0), (0, 192), (0, 0)], SongMarkers.Rippled(song, 384, -192).Select(m => (m.Tick, m.LengthTicks)));

        // Trick lanes: phase, depth ramp, crop, placement into gaps.
        var trick = new TrickRegion { StartBeats = 0, EndBeats = 4, Speed = 4, DepthStart = 0, DepthEnd = 1 };
        // Speed 4 gives a one-beat cycle. Halfway through the region (beat 2), the depth ramp from
        // 0 to 1 is at 0.5.
        Assert.Equal((0.5, 0.5f, 1.0), (TrickLaneMath.Phase(trick, 0.5), TrickLaneMath.DepthAt(trick, 2), TrickLaneMath.CycleBeats(4)));
        var piece = TrickLaneMath.Crop(trick, 1.5, 10);
        // Cropping at 1.5 keeps the ramp: the start depth becomes 1.5/4 = 0.375.
        Assert.Equal((1.5, 4.0, 0.375f, 256f), (piece.StartBeats, piece.EndBeats, piece.DepthStart, piece.Pos));
        // A crop starting where the region ends leaves nothing, so Crop returns null.
        Assert.Null(TrickLaneMath.Crop(trick, 4, 8));
        var placed = TrickLaneMath.Place([trick], new TrickRegion { StartBeats = 6, EndBeats = 12 }, 0.25);
        Assert.Equal([(0.0, 4.0), (6.0, 12.0)], placed.Select(t => (t.StartBeats, t.EndBeats)));
        // 2..3 overlaps the region at 0..4, so the placement is refused. 6..12 fits into the free
        // space after it.
        Assert.Null(TrickLaneMath.Place(placed, new TrickRegion { StartBeats = 2, EndBeats = 3 }, 0.25));
        Assert.Equal((4.0, 6.0), TrickLaneMath.GapAt(placed, 5));
        Assert.Equal(1, TrickLaneMath.IndexAt(placed, 7));
    }

    [Fact]
    public void Chain_edits_regenerate_the_note_wires_once_each()
    {
        var song = SongFiles.Rich();
        var lead = song.Channels[1];
        var synth = lead.Chain[0];
        synth.Wires.Add(new Wire { FromPortId = "noteLength", ToModuleId = Guid.NewGuid(), ToPortId = "hold" });
        synth.Wires.Add(new Wire { FromPortId = "slide", ToModuleId = Guid.NewGuid(), ToPortId = "glide" });
        lead.Wires.AddRange(ChainMath.DefaultFlowWires(lead.Chain));
        Assert.All(lead.Wires, w => Assert.True(ChainMath.IsStandardFlowWire(lead.Chain, w)));
        // Each of the three adds rebuilds the wires. The counts below show the note-length and
        // slide wires are not duplicated.
        for (int i = 0; i < 3; i++) new AddChainDeviceEdit(lead.Id, new ChainDevice { Kind = ChainDeviceKind.Effect }).Apply(song);
        Assert.Equal(1, lead.Wires.Count(w => w.FromPortId == "noteLength"));
        Assert.Equal(1, lead.Wires.Count(w => w.FromPortId == "slide"));
        Assert.Equal(2, lead.Wires.Count(w => w.ToModuleId == null));
    }
}
