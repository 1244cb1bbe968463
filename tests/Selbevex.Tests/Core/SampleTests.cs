/*
 * Covers sample tempo detection and the order in which tempo sources win, tempo tags in file names
 * and WAV chunks, and wave bank maths. It also covers sample clips: linking, region and playback
 * maths, splice mapping, pruning, and conversion of the retired Sample module. ClickTrack and Wav
 * build their inputs in memory, so detection and chunk parsing run on known values. The clip test
 * changes one song from SongFiles.Rich through several stages, so the later clip counts depend on
 * the earlier normalisation.
 */
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class SampleTests
{
    /// <summary>A click track: a short decaying 1 kHz burst on every beat, louder on each bar's first.</summary>
    private static float[] ClickTrack(double bpm, int bars, int rate)
    {
        // The length is bars × 4 beats × seconds per beat × rate. At 120 bpm that is 4 × 4 × 0.5 ×
        // 22050 = 352800 samples.
        var mono = new float[(int)(bars * 4 * 60.0 / bpm * rate)];
        for (int beat = 0; beat < bars * 4; beat++)
        {
            int at = (int)(beat * 60.0 / bpm * rate);
            // Each burst lasts rate / 50 samples, which is 20 ms, and stops at the end of the
            // buffer. The envelope falls by a factor of e every rate / 400 samples.
            for (int i = 0; i < rate / 50 && at + i < mono.Length; i++)
                mono[at + i] = (beat % 4 == 0 ? 0.9f : 0.6f) * MathF.Exp(-i / (rate / 400f)) * MathF.Sin(2 * MathF.PI * 1000 * i / rate);
        }
        return mono;
    }

    [Fact]
    public void Tempo_of_a_click_track_is_found_and_recorded()
    {
        // Step returns true once the job is finished, so steps counts only the calls that did not
        // finish.
        var job = new SampleTempoInput(ClickTrack(120, 4, 22050), 22050).CreateJob();
        int steps = 0;
        while (!job.Step(1)) steps++;
        Assert.True(job.IsDone);
        Assert.Equal((4, SampleTempoSource.Detected), (job.Result.Bars, job.Result.Source));
        Assert.Equal(120, job.Result.Bpm, 1);
        var entry = new WaveBankEntry();
        // ApplyTo reports whether it changed the entry, so a second call with the same result
        // returns false.
        Assert.True(SampleTempo.ApplyTo(entry, job.Result));
        Assert.False(SampleTempo.ApplyTo(entry, job.Result));
        Assert.Equal((4.0, BpmSource.Detected), (entry.DeclaredBars, entry.BpmSource));
        Assert.Equal(SampleTempoResult.None, SampleTempoDetector.Detect(new float[1000], 22050));

        // The priority: pack bars, pack tempo, metadata, file name, WAV chunk, then the audio.
        var query = new SampleTempoQuery { Frames = 8 * 22050, SampleRate = 22050, FileName = "loops/Beat_90bpm.wav", PackBars = 4 };
        Assert.Equal(new SampleTempoResult(120, 4, SampleTempoSource.Pack, 1), SampleTempo.Resolve(query));
        query.PackBars = 0;
        // With no pack bars the file name's 90 bpm applies. 8 s at 90 bpm is 12 beats, which is 3
        // bars.
        Assert.Equal(new SampleTempoResult(90, 3, SampleTempoSource.FileName, 1), SampleTempo.Resolve(query));
        query.MetadataBars = 2;
        // Metadata bars now outrank the file name. 2 bars in 8 s is 8 beats, which is 60 bpm.
        Assert.Equal(new SampleTempoResult(60, 2, SampleTempoSource.Metadata, 1), SampleTempo.Resolve(query));
        var wav = Wav(bpm: 100, beats: 16, numerator: 4, denominator: 4);
        Assert.Equal(new WavTempoChunk(100, 16, 4, 4, false), SampleTempoTags.FromWavFile(wav));
        // From the chunk, 16 beats in 4/4 make 4 bars.
        Assert.Equal(new SampleTempoResult(100, 4, SampleTempoSource.WavChunk, 1), SampleTempo.Resolve(new SampleTempoQuery { Frames = 44100, File = wav }));
        Assert.False(SampleTempo.ApplyTo(new WaveBankEntry { BpmSource = BpmSource.User }, job.Result));
    }

    private static byte[] Wav(float bpm, int beats, short numerator, short denominator)
    {
        // The acid body is 24 bytes, holding beats at offset 12, the denominator at 16, the
        // numerator at 18 and the tempo as a float at 20. All other bytes stay zero.
        var body = new byte[24];
        BitConverter.GetBytes(beats).CopyTo(body, 12);
        BitConverter.GetBytes(denominator).CopyTo(body, 16);
        BitConverter.GetBytes(numerator).CopyTo(body, 18);
        BitConverter.GetBytes(bpm).CopyTo(body, 20);
        var file = new List<byte>("RIFF"u8.ToArray());
        // The RIFF size counts everything after it: "WAVE" 4, the junk header 8, its 3 data bytes
        // plus 1 pad byte, the acid header 8 and the body 24, for 48 in all.
        file.AddRange(BitConverter.GetBytes(4 + 8 + 3 + 1 + 8 + 24));
        file.AddRange("WAVEjunk"u8.ToArray());
        // The junk chunk declares 3 bytes but 4 are written, because RIFF chunks are padded to an
        // even length. The reader has to skip the pad byte to reach "acid".
        file.AddRange(BitConverter.GetBytes(3));
        file.AddRange(new byte[4]);
        file.AddRange("acid"u8.ToArray());
        file.AddRange(BitConverter.GetBytes(24));
        file.AddRange(body);
        return file.ToArray();
    }

    [Fact]
    public void Tempo_rules_tags_and_wave_bank_math()
    {
        // "bpm" may come before or after the number, and a comma decimal is accepted. Two tempos
        // in one name give null, as do digits run into a preceding letter.
        Assert.Equal(128, SampleTempoTags.FromFileName("kit/Loop_128bpm"));
        Assert.Equal(92.5, SampleTempoTags.FromFileName("beat 92,5 BPM.wav"));
        Assert.Equal(120, SampleTempoTags.FromFileName("BPM_120 take"));
        Assert.Null(SampleTempoTags.FromFileName("120bpm to 140bpm"));
        Assert.Null(SampleTempoTags.FromFileName("v2128bpm"));
        // 8.14 s at 120 bpm is 16.28 beats, close enough to 4 bars. 8.2 s is 16.4 beats and 0.5 s
        // is less than a bar, so both give 0.
        Assert.Equal((4, 0, 0), (SampleTempo.WholeBars(8.14, 120), SampleTempo.WholeBars(8.2, 120), SampleTempo.WholeBars(0.5, 120)));
        // The bytes are 16-bit little-endian samples, where 0x4000 is 0.5 and 0xC000 is -0.5. Each
        // pair of equal samples gives one mono value, and the trailing odd byte is dropped.
        Assert.Equal([0.5f, -0.5f], SampleTempo.MonoHead([0x00, 0x40, 0x00, 0x40, 0x00, 0xC0, 0x00, 0xC0, 1], 4, 44100));

        // 0.97 rounds to 1, small values are raised to 0.25, NaN falls back to 1, and large values
        // are capped at 16.
        Assert.Equal((1.0, 0.25, 1.0, 16.0), (WaveBankMath.FitBars(0.97), WaveBankMath.FitBars(0.1), WaveBankMath.FitBars(double.NaN), WaveBankMath.FitBars(40)));
        // An entry with a LoopId but no declared bars counts as 4 bars, and a plain entry gives 0.
        Assert.Equal((3.0, 4.0, 0.0), (WaveBankMath.DeclaredOrLegacyBars(new WaveBankEntry { DeclaredBars = 3 }), WaveBankMath.DeclaredOrLegacyBars(new WaveBankEntry { LoopId = Guid.NewGuid() }), WaveBankMath.DeclaredOrLegacyBars(new WaveBankEntry())));
        // A full-scale negative sample is normalised like any other.
        var (shapedL, shapedR) = WaveBankMath.ShapeSource([short.MinValue, 100], [0, -50], 0, normalize: true);
        Assert.Equal((-21298, 0), (shapedL[0], shapedR[0]));
        Assert.Equal((192, 288), (SampleClipMath.DropRegionTicks(44100, 44100, 120, 4, 1.4, null), SampleClipMath.DropRegionTicks(3 * 44100, 44100, 120, 4, null, null)));
    }

    [Fact]
    public void Sample_clips_link_map_lay_out_prune_and_convert()
    {
        // Linked clips share one definition; fades stay per clip.
        var song = SongFiles.Rich();
        var lead = song.Channels[1];
        var first = lead.Clips[1];
        first.Sample.FadeInTicks = 24;
        // The copy has its own fade and no definition id, so the first Normalize gives it a
        // definition of its own, making two shared clips.
        var second = new LoopClip { Bar = 4, Sample = first.Sample.Clone(), SampleDefinitionId = null };
        second.Sample.FadeInTicks = 0;
        lead.Clips.Add(second);
        SampleClipLinks.Normalize(song);
        Assert.Equal(2, song.SampleClips.Count);
        // Once second points at first's definition, Normalize leaves one definition used by two
        // clips. First keeps its fade of 24, while the shared source holds 0.
        second.SampleDefinitionId = first.SampleDefinitionId;
        SampleClipLinks.Normalize(song);
        Assert.Equal((1, 2, 24), (song.SampleClips.Count, SampleClipLinks.InstanceCount(song, second), first.Sample.FadeInTicks));
        Assert.Equal(0, song.SampleClips[0].Source.FadeInTicks);
        Assert.True(SampleClipLinks.SameShared(first.Sample, second.Sample));

        // Regions, intro and playback position.
        var source = new SampleClipSource { RegionStartFraction = 0.25, RegionTicks = 384, IntroStart = 0 };
        var clip = new LoopClip { Sample = source };
        // A start at 0.25 of 44100 frames is frame 11025, and the region covers the remaining
        // 33075. The intro covers the 11025 frames before the region, which is 11025 / 33075 × 384
        // = 128 ticks.
        Assert.Equal((33075L, 11025L, 128.0), (SampleClipMath.RegionFrames(source, 44100), SampleClipMath.ResolvedRegionStart(source, 44100), SampleClipMath.IntroTicks(source, 44100)));
        // Tick 500 is 372 past the intro and maps linearly into the region: 11025 + 372 × 33075 /
        // 384.
        Assert.Equal(11025 + 372 * 33075 / 384.0, SampleClipMath.SourceFrameAt(clip, 500, 44100), 6);
        // Inside the intro, tick 64 is half of 128, which gives frame 11025 / 2.
        Assert.Equal(11025 / 2.0, SampleClipMath.SourceFrameAt(clip, 64, 44100), 6);
        Assert.Equal(new SampleClipFace.Layout(32, 1 / 3f, 1, 0), SampleClipFace.Compute(384, 96, 32, 2, 100));
        Assert.Equal(96 / 384f, SampleClipFace.Compute(384, 0, 96, 1, 100).LoopStartFraction);
        // Halfway through a 100-tick fade-in the gain is 0.5.
        Assert.Equal(0.5, SampleClipMath.FadeGainAt(new SampleClipSource { FadeInTicks = 100 }, 50, 1000));
        var reversed = new LoopClip { Sample = new SampleClipSource { RegionStart = 0, RegionEnd = 100, RegionTicks = 10, Reverse = true } };
        // Reversed playback starts at the last frame of the region, 99.
        Assert.Equal(99, SampleClipMath.SourceFrameAt(reversed, 0, 1000));

        // Splicing the audio keeps the region's playback time and moves cues.
        var edited = SampleEditMapping.Apply(new SampleClipSource { RegionStart = 100, RegionEnd = 500, RegionTicks = 96, Cues = [new SampleCue { Frame = 150 }, new SampleCue { Frame = 450 }] },
            1000, 900, [new SampleSplice(120, 220, 0)]);
        Assert.Equal((100L, 400L, 72.0), (edited.RegionStart, edited.RegionEnd, edited.RegionTicks));
        Assert.Equal([350L], edited.Cues.Select(c => c.Frame));
        // The cue is reflected within 100..200: 100 + 200 − 130 = 170.
        Assert.Equal(170, SampleEditMapping.MirrorCues(new SampleClipSource { Cues = [new SampleCue { Frame = 130 }] }, 100, 200).Cues[0].Frame);

        // Pruning drops unnamed embedded waves above every reachable slot, as one undoable edit.
        song.WaveBank.Entries.Add(new WaveBankEntry { Name = "unused", Pcm = [1, 2, 3, 4, 5, 6, 7, 8] });
        var report = WaveBankPruning.Find(song);
        // The one removable entry accounts for its 8 PCM bytes.
        Assert.Equal(("unused", 8L, -1), (report.Removable.Single().Name, report.Bytes, WaveBankPruning.HighestReachableSlot(song)));
        SongFiles.AppliesAndReverts(song, WaveBankPruning.Edit(song), s => Assert.Single(s.WaveBank.Entries));

        // The retired Sample module becomes sample clips that play its wave directly.
        var old = NewSongFactory.Build(new NewSongSettings { Bpm = 120 });
        // The PCM is 4 × 44100 × 2 bytes long. The generator plays the wave from a one-bar pattern
        // holding a single 4-beat note, placed at bar 2.
        var wave = new WaveBankEntry { Name = "loop", Pcm = new byte[4 * 44100 * 2], DeclaredBars = 1 };
        old.WaveBank.Entries.Add(wave);
        var player = new ModuleInstance { ModuleTypeId = "gen.wavebank", Params = { ["fit"] = 1 } };
        var generator = new ChainDevice { Kind = ChainDeviceKind.Generator, Components = [player],
            Wires = [new Wire { FromPortId = "pitch", ToModuleId = player.Id, ToPortId = "sample" }] };
        var pattern = new Pattern { LengthBars = 1, Notes = [new Note { Pitch = 0, StartBeats = 0, LengthBeats = 4, Velocity = 1 }] };
        old.Patterns.Add(pattern);
        old.Channels.Add(new Channel { Name = "Loop", ParentId = old.Channels[0].Id, Chain = [generator], Clips = [new LoopClip { PatternId = pattern.Id, Bar = 2 }] });
        // Conversion removes the generator chain and the pattern. It replaces the pattern clip
        // with one sample clip at the same bar, playing the wave over 192 ticks.
        var notes = SampleClipConversion.Convert(old, new DateTime(2024, 1, 1));
        var converted = old.Channels[1];
        Assert.NotEmpty(notes);
        Assert.Empty(converted.Chain);
        Assert.Empty(old.Patterns);
        var played = converted.Clips.Single();
        Assert.Equal((2, wave.Id, 192.0), (played.Bar, played.Sample.EntryId, played.Sample.RegionTicks));
        // A second conversion finds nothing left to convert and returns no notes.
        Assert.Empty(SampleClipConversion.Convert(old));
    }
}
