/*
 * Tests the playback-side bookkeeping: rendered blocks merge into spans that a playhead timeline
 * turns from stream frames into bars, a stream clock fits reported frames against wall time,
 * clicks in a recorded take give a median latency, and a take is placed on whole ticks. The second
 * test feeds a TakeRecorder blocks that jump and loop inside a punch window, then places each take
 * it makes.
 */
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class PlaybackTests
{
    [Fact]
    public void Rendered_spans_drive_the_playhead_and_a_recorded_take_is_placed_and_measured()
    {
        // The engine renders 512-frame blocks; contiguous ones merge, a loop jump starts a new span.
        var spans = new RenderSpans(1);
        // The blocks at 0 and 512 are contiguous and merge into one 1024-frame span. The block at
        // 96000 starts a second span of 256 frames. The zero-length add changes nothing, giving 2
        // spans and 1280 frames.
        spans.Add(0, 512, 96000);
        spans.Add(512, 512, 96000);
        spans.Add(96000, 256, 96000);
        spans.Add(5, 0, 96000);
        Assert.Equal((2, 1280), (spans.Count, spans.TotalFrames));
        var timeline = new PlayheadTimeline(4);
        spans.CommitTo(timeline);
        Assert.Equal(1280, timeline.StreamFrames);
        var copied = new PlayheadSpan[4];
        // Stream frames 1000 to 1100 cross the span edge at 1024: 24 frames map to song 1000 and
        // the remaining 76 start at song 96000.
        Assert.Equal(2, timeline.CopySpans(1000, 100, copied));
        Assert.Equal([new PlayheadSpan(1000, 1000, 24, 96000), new PlayheadSpan(1024, 96000, 76, 96000)], copied[..2]);
        // This stream frame lies past the 1280 committed frames, and the answer is the end of the
        // last span, song frame 96256, which is 96256/96000 bars.
        Assert.True(timeline.TryBarsAt(1024 + 48000, out var bars));
        Assert.Equal((96000 + 256) / 96000.0, bars);
        // Four more 100-frame spans starting at song 192000 go into a timeline sized for four.
        // Stream frame 0 then reads 2.0 bars, which is 192000/96000.
        for (int i = 0; i < 4; i++) timeline.Record(192000 + i * 100, 100, 96000);
        Assert.True(timeline.TryBarsAt(0, out bars));
        Assert.Equal(2.0, bars);
        timeline.Reset();
        Assert.False(timeline.TryBarsAt(0, out _));

        // The stream clock fits the device's reported frames against wall time, ignoring late reports.
        var clock = new StreamClock(48000) { WarmupSeconds = 0.1 };
        for (int i = 0; i <= 40; i++) clock.Observe(i * 0.05, 100 + 48000 * i * 0.05 - (i % 3) * 64);
        Assert.True(clock.HasEstimate);
        Assert.Equal(100, clock.Intercept, 6);
        // FramesAt and SecondsAt invert each other, so one second goes in and comes back out.
        Assert.Equal(1.0, clock.SecondsAt(clock.FramesAt(1.0)), 9);

        // A take recorded against a 120 bpm click at 48 kHz, each click heard 10 ms late.
        var take = new RecordedTake { SongStartFrame = 96000 * 2 + 24000 * 0.5, BarFrames = 96000 };
        int rate = 48000, late = 480;
        var samples = new float[96000 * 2];
        for (int beat = 1; beat < 8; beat++)
        {
            // 480 frames is 10 ms at 48 kHz. Each click is a 2400-sample (50 ms) burst of 1500 Hz.
            int at = beat * 24000 - 12000 + late;
            for (int i = 0; i < 2400; i++) samples[at + i] = 0.5f * MathF.Sin(2 * MathF.PI * 1500 * i / rate);
        }
        take.Samples.AddRange(samples);
        // Seven clicks give a median near 10 ms. Asking for at least eight, or giving a take with
        // no samples, yields null.
        Assert.InRange(LatencyMeasure.MedianLatencyMs(take, 4, rate, [1500]).Value, 9, 11);
        Assert.Null(LatencyMeasure.MedianLatencyMs(take, 4, rate, [1500], minClicks: 8));
        Assert.Null(LatencyMeasure.MedianLatencyMs(new RecordedTake { BarFrames = 96000 }, 4, rate, [1500]));

        var placement = TakePlacement.For(take).Value;
        // 204000/96000 = 2.125 bars × 192 ticks = 408. The 192000 samples span 2 bars, which is
        // 384 ticks, so the whole sample range is used.
        Assert.Equal(new TakePlacement(408, 408 + 384, 0, samples.Length, 384), placement);
        var offGrid = new RecordedTake { SongStartFrame = 10.3 * 500, BarFrames = 500 * 192, Samples = { } };
        offGrid.Samples.AddRange(new float[1000]);
        // At 500 frames a tick the take starts at tick 10.3. It is trimmed to tick 11 by skipping
        // 350 samples, and its end at 12.3 ends the region at tick 12. The remaining 650 samples
        // cover 1.3 ticks, rounded before comparing.
        Assert.Equal(new TakePlacement(11, 12, 350, 1000, 1.3), TakePlacement.For(offGrid).Value with { RegionTicks = Math.Round(TakePlacement.For(offGrid).Value.RegionTicks, 9) });
        var tooShort = new RecordedTake { SongStartFrame = 10.3 * 500, BarFrames = 500 * 192 };
        tooShort.Samples.AddRange(new float[300]);
        // 300 samples end at tick 10.9, before tick 11, so no whole tick can be placed and the
        // result is null.
        Assert.Null(TakePlacement.For(tooShort));

        Assert.Empty(new TakeRecorder(1.0).Finish());
    }

    [Fact]
    public void A_recorder_fed_a_stream_with_jumps_and_a_punch_window_makes_takes_that_are_placed()
    {
        // 512-sample blocks, each sample its stream frame; a bar of 1920 frames is 10 frames a tick.
        var recorder = new TakeRecorder(1.0) { MinStreamFrame = 512, PunchStartFrame = 1000, PunchEndFrame = 5000, MinTakeSamples = 100 };
        // Each sample holds its own stream frame number, so a take's first sample shows which
        // stream frame it began on.
        void Feed(int stream, int song) => recorder.Record(Enumerable.Range(stream, 512).Select(i => (float)i).ToArray(), stream, song, 1920);
        Feed(0, 0);         // before MinStreamFrame
        Feed(512, 512);     // punched in at song 1000
        Feed(1024, 1024);
        Feed(1536, 4800);   // a seek: the punch window ends it at song 5000
        Feed(2048, 960);    // a loop back: punched in again at song 1000
        var takes = recorder.Finish();
        // Take 1: 24 samples from stream 1000, then 512 more, 536 in all. Take 2: song 4800 up to
        // the punch end at 5000, 200 samples. Take 3: song 960 reaches 1000 at stream 2088,
        // leaving 472 samples.
        Assert.Equal([(1000.0, 1920, 536, 1000f), (4800.0, 1920, 200, 1536f), (1000.0, 1920, 472, 2088f)],
            takes.Select(t => (t.SongStartFrame, t.BarFrames, t.Samples.Count, t.Samples[0])));
        // A 1920-frame bar gives 10 frames a tick. Start ticks are song/10, and end ticks round
        // the end down: 1000 + 536 → 153, 5000 → 500, 1000 + 472 → 147.
        Assert.Equal([(100, 153, 0L, 536L), (480, 500, 0L, 200L), (100, 147, 0L, 472L)],
            takes.Select(t => TakePlacement.For(t)!.Value).Select(p => (p.StartTick, p.EndTick, p.RegionStart, p.RegionEnd)));
    }
}
