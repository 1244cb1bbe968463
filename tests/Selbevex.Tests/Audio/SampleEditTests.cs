/*
 * Builds a one-channel song whose clip plays a WavPack-encoded ramp, then runs each sample edit
 * through a build, apply, decode and revert cycle and checks chosen samples of the result.
 */
using Selbevex.Audio;
using Selbevex.Audio.WavPack;
using Selbevex.Core;

namespace Selbevex.Tests.Audio;

public class SampleEditTests
{
    /// <summary>
    /// A clip plays a 100-frame mono ramp (frame i is 100 i); each edit applied gives the clip a new entry
    /// with the audio as the edit names it, and undo takes the entry out and points the clip back.
    /// </summary>
    [Fact]
    public void Sample_clip_edits_change_the_audio_as_named_and_undo_gives_it_back()
    {
        var source = new SampleAudio(Enumerable.Range(0, 100).Select(i => (short)(i * 100)).ToArray(), null, 44100);
        var entry = new WaveBankEntry { Name = "Ramp", SampleRate = 44100, PcmWv = SampleClipAudioEditor.Encode(source) };
        var clip = new LoopClip { Sample = new SampleClipSource { EntryId = entry.Id } };
        var channel = new Channel { Clips = { clip } };
        var song = new Song { Channels = { channel } };
        song.WaveBank.Entries.Add(entry);

        // Builds the edit against the clip's original audio each time, applies it, decodes the new
        // bank entry's WavPack data to 16-bit samples and then reverts. Every call therefore
        // starts from the untouched ramp, and undo is checked on the way.
        short[] Edit(SampleEditOp op, long start, long end, double gainDb = 0, SampleAudio clipboard = null)
        {
            var edit = SampleClipAudioEditor.Build(song, channel.Id, clip, source, op, start, end, gainDb, clipboard, "Ramp")!;
            edit.Apply(song);
            var edited = song.WaveBank.Entries.Single(e => e.Id == clip.Sample.EntryId);
            Assert.Equal("Ramp (edited)", edited.Name);
            var decoder = new WavPackDecoder(edited.PcmWv);
            var bytes = new byte[decoder.SampleCount * decoder.Channels * 2];
            decoder.GetSamples(bytes, 0, decoder.SampleCount);
            edit.Revert(song);
            Assert.Equal(entry.Id, clip.Sample.EntryId);
            Assert.Same(entry, Assert.Single(song.WaveBank.Entries));
            // Keeps the first channel of each frame; frame i starts at byte 2 × channels × i.
            return Enumerable.Range(0, decoder.SampleCount).Select(i => BitConverter.ToInt16(bytes, i * 2 * decoder.Channels)).ToArray();
        }

        // Delete 10–20 removes frames 10 to 19, so 90 frames remain: frame 9 keeps 900, and frame
        // 10 now holds old frame 20, 2000.
        var deleted = Edit(SampleEditOp.Delete, 10, 20);
        Assert.Equal((90, 900, 2000), (deleted.Length, deleted[9], deleted[10]));
        // Start equal to end is a cursor, so the clipboard's three samples go in between old
        // frames 9 and 10.
        var pasted = Edit(SampleEditOp.Paste, 10, 10, clipboard: new SampleAudio([1, 2, 3], null, 44100));
        Assert.Equal(new short[] { 900, 1, 2, 3, 1000 }, pasted[9..14]);
        // Crop with start after end keeps frames 10 to 19 (1000 to 1900), so the range is taken in
        // order either way.
        Assert.Equal(new short[] { 1000, 1900 }, Edit(SampleEditOp.Crop, 20, 10) is var cropped ? [cropped[0], cropped[^1]] : null);
        Assert.Equal((9900, 0), Edit(SampleEditOp.Reverse, 0, 100) is var reversed ? (reversed[0], reversed[99]) : default);
        // 20 log10 2 ≈ 6.02 dB doubles frames 0–49 (frame 10 goes from 1000 to 2000) and leaves
        // frame 60 at 6000.
        Assert.Equal((2000, 6000), Edit(SampleEditOp.Gain, 0, 50, 20 * Math.Log10(2)) is var loud ? (loud[10], loud[60]) : default);
        // The loudest frame in 0–9 is frame 9 (900), and normalize lifts it to full scale.
        Assert.Equal((short)32767, Edit(SampleEditOp.Normalize, 0, 10)[9]);
        // Frame 70 keeps 0.7 of 7000 (4900) and frame 99 keeps 0.99 of 9900 (9801), a gain of
        // i/100 at those frames.
        Assert.Equal((0, 4900, 9801), Edit(SampleEditOp.FadeIn, 0, 100) is var faded ? (faded[0], faded[70], faded[99]) : default);
        // The fade reaches zero at the last frame, and frame 50 keeps 0.49 of 5000 (2450).
        Assert.Equal((2450, 0), Edit(SampleEditOp.FadeOut, 0, 100) is var outFaded ? (outFaded[50], outFaded[99]) : default);
        Assert.Equal((0, 0, 900, 2000), Edit(SampleEditOp.Silence, 10, 20) is var quiet ? (quiet[10], quiet[19], quiet[9], quiet[20]) : default);
        // An empty range or no gain change is no edit.
        Assert.Null(SampleClipAudioEditor.Build(song, channel.Id, clip, source, SampleEditOp.Gain, 0, 50));
    }
}
