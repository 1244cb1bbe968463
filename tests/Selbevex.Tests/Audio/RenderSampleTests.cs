/*
 * Renders songs that hold a one-bar sample clip and a two-bar loop recorded at 100 bpm, and
 * measures the tones' amplitudes to show both are stretched to 120 bpm with their pitch kept.
 * Other tests check that a deferred renderer plays prepared sample clips from the first block.
 * They also check that waveform sources read the same conformed loop and bank PCM the renderer
 * holds.
 */
using System.Buffers.Binary;
using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Tests.Audio;

public class RenderSampleTests
{
    private const int Rate = Engine.Rate, Bar = Engine.Bar;

    /// <summary>A wave-bank entry of a stereo tone at 44.1 kHz, as interleaved 16-bit PCM.</summary>
    private static WaveBankEntry Tone(double hz, double seconds)
    {
        // Writes stereo frames of 4 bytes each, both channels the same sample at 16,000 peak,
        // little endian.
        var frames = (int)(seconds * 44_100);
        var pcm = new byte[frames * 4];
        for (int i = 0; i < frames; i++)
        {
            var v = (short)(16_000 * Math.Sin(2 * Math.PI * hz * i / 44_100));
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4), v);
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4 + 2), v);
        }
        return new WaveBankEntry { Name = $"{hz} Hz", Pcm = pcm, SampleRate = 44_100 };
    }

    /// <summary>
    /// Amplitude of one frequency over frames `from`..`to`, at the engine's rate.
    /// </summary>
    private static double At(float[] x, double hz, int from, int to) => Signals.Amplitude(x.AsSpan(from, to - from), hz, Rate);

    /// <summary>A 1 s sample clip over one bar (2 s) and a loop of two bars at 100 bpm on a 120 bpm song.</summary>
    private static (Song Song, Guid LoopId) SampleSong(string engine)
    {
        var song = new Song { Bpm = 120, PitchEngine = engine };
        var sample = Tone(440, 1);
        // Two 4-beat bars at 100 bpm last 2 × 4 × 60 / 100 = 4.8 s. At the song's 120 bpm the same
        // two bars take 4 s.
        var loop = Tone(330, 2 * 4 * 60 / 100.0);
        loop.LoopId = Guid.NewGuid();
        loop.DeclaredBars = 2;
        loop.SourceBpm = 100;
        song.WaveBank.Entries.AddRange([sample, loop]);
        song.Channels.Add(new Channel
        {
            Name = "Sample",
            Clips = { new LoopClip { Bar = 0, LengthBars = 1, Sample = new SampleClipSource { EntryId = sample.Id, RegionTicks = 192 } } },
        });
        song.Channels.Add(new Channel { Name = "Loop", Clips = { new LoopClip { Bar = 0, LengthBars = 2, LoopId = loop.LoopId } } });
        return (song, loop.LoopId.Value);
    }

    [Fact]
    public void A_sample_and_a_loop_at_another_tempo_play_stretched_to_the_song_keeping_their_pitch()
    {
        var (song, loopId) = SampleSong("mnts5");
        var renderer = new NaiveSongRenderer(song, Rate, false);
        Assert.True(renderer.TryGetLoopBuffer(loopId, out var conformed));
        // The conformed loop is exactly two song bars long, not the source's 4.8 s.
        Assert.Equal(2 * Bar, conformed.Frames);

        renderer.Play(0);
        // The buffer is interleaved stereo, so 2 × Bar frames need 4 × Bar floats, and x keeps the
        // left side.
        var buffer = new float[4 * Bar];
        renderer.Render(buffer, 2 * Bar);
        var x = Enumerable.Range(0, 2 * Bar).Select(i => buffer[2 * i]).ToArray();

        // The sample fills its whole bar at 440 Hz, and is gone after it.
        Assert.True(At(x, 440, 4_000, 40_000) > 0.1 && At(x, 440, 60_000, 92_000) > 0.1, "the sample plays through its bar");
        // Played slower, the 1 s sample spread over its 2 s bar would sound at 220 Hz.
        Assert.True(At(x, 220, 60_000, 92_000) < 0.005, "not played slower");
        Assert.True(At(x, 440, Bar + 4_000, Bar + 90_000) < 0.005, "the sample ends with its clip");
        // The loop plays at 330 Hz through both bars.
        Assert.True(At(x, 330, 4_000, 90_000) > 0.1 && At(x, 330, Bar + 4_000, Bar + 90_000) > 0.1, "the loop plays through");
        // Without pitch keeping, 330 Hz slowed by 100/120 would sound at 275 Hz.
        Assert.True(At(x, 275, Bar + 4_000, Bar + 90_000) < 0.005, "not played slower");
    }

    [Fact]
    public async Task Prepared_sample_clips_sound_from_the_first_frame_of_a_deferred_render()
    {
        var (song, _) = SampleSong(StretchAlgorithms.DefaultId);
        // Keeps only the sample channel, so the assert sees only the prepared clip.
        song.Channels.RemoveAt(1);
        var renderer = new NaiveSongRenderer(song, Rate, deferHeavyLoads: true);
        // The clips are prepared for bar 0 before Play, so the first rendered block already has
        // the sample's audio.
        await renderer.PrepareSampleClipsAsync(0);

        renderer.Play(0);
        var buffer = new float[2 * 4_800];
        renderer.Render(buffer, 4_800);
        // Skipping 2,000 interleaved floats skips the first 1,000 frames.
        Assert.True(buffer.Skip(2_000).Max(Math.Abs) > 0.05f, "the prepared lap plays at once");
    }

    [Fact]
    public void Waveform_views_read_the_renderers_conformed_loop_and_bank_entry()
    {
        var (song, loopId) = SampleSong(StretchAlgorithms.DefaultId);
        var renderer = new NaiveSongRenderer(song, Rate, false);
        var view = new float[100];

        var loop = new PackLoopWaveformSource(renderer, Guid.NewGuid(), loopId);
        Assert.True(loop.IsReady);
        Assert.Equal(2 * Bar, loop.FrameCount);
        loop.ReadMono(1_000, view, 100);
        Assert.True(renderer.TryGetLoopPcm(loopId, out var l, out var r));
        // `ReadMono` starting at frame 1,000 puts frame 1,050 at index 50. Its value is the left
        // and right sum over 65,536, the channel mean scaled by 1/32,768.
        Assert.Equal((l[1_050] + r[1_050]) / 65_536f, view[50], 6);

        var entry = song.WaveBank.Entries[0];
        var region = new SampleRegionWaveformSource(renderer, new SampleClipSource { EntryId = entry.Id, RegionStart = 1_000, RegionEnd = 3_000, Reverse = true });
        // The region spans frames 1,000..3,000, so it is 2,000 frames long.
        Assert.Equal(2_000, region.FrameCount);
        region.ReadMono(0, view, 100);
        Assert.True(renderer.TryGetBankEntryPcm(entry.Id, out var bl, out var br, out var rate));
        Assert.Equal(44_100, rate);
        // The region is reversed, so its first view point comes from frame 2,999, the last frame
        // of the region.
        Assert.Equal((bl[2_999] + br[2_999]) / 65_536f, view[0], 6);
        Assert.False(new SampleIntroWaveformSource(renderer, new SampleClipSource { EntryId = entry.Id }).IsReady);
    }
}
