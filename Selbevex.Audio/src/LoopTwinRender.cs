namespace Selbevex.Audio;

using Selbevex.Core;

/// <summary>A four-bar loop take rendered down to bare shape.</summary>
public static class LoopTwinRender
{
    public sealed class Take
    {
        public float[] Left { get; init; } = Array.Empty<float>();
        public float[] Right { get; init; } = Array.Empty<float>();
        public float Peak { get; init; }
    }

    /// <summary>The loop is four bars.</summary>
    public const int LoopBars = 4;

    /// <summary>How much we render past the loop to hear what wraps back round.</summary>
    public const int TailBars = 4;

    /// <summary>Samples of fade at each join of the loop.</summary>
    public const int FadeSamples = 32;

    /// <summary>Normalised to a margin, not to full scale.</summary>
    public const double HeadroomDb = -0.3;

    /// <summary>Render <paramref name="packSong"/> as it stands, using
    /// <paramref name="rehydrate"/> to redo whatever the song holds by reference,
    /// and keep only the four bars around one clip on one channel.</summary>
    public static Take Render(
        Song packSong, Guid channelId, Guid patternId,
        Action<Song>? rehydrate = null)
    {
        ArgumentNullException.ThrowIfNull(packSong);

        // The caller's song is not ours to mutate.
        var song = SongSerializer.DeepClone(packSong);
        rehydrate?.Invoke(song);

        // Replace every clip rather than adding one.
        foreach (var channel in song.Channels)
        {
            channel.Clips = [];
            // Mute and solo are cleared so the chosen channel is heard and the others play nothing
            // without clips.
            channel.IsMuted = false;
            channel.IsSolo = false;
        }

        var target = song.Channels.Find(c => c.Id == channelId)
            ?? throw new ArgumentException("That channel is not in this pack.", nameof(channelId));
        var pattern = song.Patterns.Find(p => p.Id == patternId)
            ?? throw new ArgumentException("That pattern is not in this pack.", nameof(patternId));
        target.Clips.Add(new LoopClip
        {
            Bar = 0,
            LengthBars = LoopBars,
            PatternId = pattern.Id,
        });

        var renderer = new NaiveSongRenderer(song, 44_100, false);

        // Four extra bars are rendered so reverb and delay tails can be folded back onto the loop
        // start.
        var (left, right) = ToFloat(renderer, LoopBars + TailBars);

        // Clamped so a short render never indexes past the buffers.
        var loopFrames = Math.Min(left.Length, renderer.BarFrames * LoopBars);
        return WrapAdd(left, right, loopFrames);
    }

    /// <summary>Normalise a family of takes to one common gain, onto a margin.</summary>
    public static double GainFor(IEnumerable<Take> takes)
    {
        ArgumentNullException.ThrowIfNull(takes);
        var peak = 0f;
        foreach (var take in takes)
        {
            peak = Math.Max(peak, take.Peak);
        }

        // -0.3 dB is a factor of about 0.966; a peak of 0.5 gives a gain of about 1.93. With all
        // takes silent the gain is 1.
        return peak <= 0f ? 1.0 : Math.Pow(10.0, HeadroomDb / 20.0) / peak;
    }

    /// <summary>Apply <paramref name="gain"/>, fade the joins, and quantise to
    /// 16 bits with triangular-PDF dither.</summary>
    public static (short[] Left, short[] Right) Finish(Take take, double gain, int seed = 0)
    {
        ArgumentNullException.ThrowIfNull(take);
        var loopFrames = take.Left.Length;
        var left = new short[loopFrames];
        var right = new short[loopFrames];
        // A fixed default seed keeps the dither, and so the output, reproducible across runs.
        var random = new Random(seed == 0 ? 20260913 : seed);
        for (var i = 0; i < loopFrames; i++)
        {
            var fade = FadeAt(i, loopFrames);
            left[i] = Quantise(take.Left[i] * gain * fade, random);
            right[i] = Quantise(take.Right[i] * gain * fade, random);
        }

        return (left, right);
    }

    private static (float[] Left, float[] Right) ToFloat(NaiveSongRenderer renderer, int bars)
    {
        renderer.Play(0);
        var total = renderer.BarFrames * bars;
        var left = new float[total];
        var right = new float[total];
        var scratch = new float[88_200];
        var rendered = 0;
        while (rendered < total)
        {
            // The scratch buffer is interleaved stereo, so it holds half its length in frames:
            // 44,100 per pass.
            var frames = Math.Min(scratch.Length / 2, total - rendered);
            renderer.Render(scratch, frames);
            for (var i = 0; i < frames; i++)
            {
                left[rendered + i] = scratch[i * 2];
                right[rendered + i] = scratch[i * 2 + 1];
            }

            rendered += frames;
        }

        return (left, right);
    }

    private static Take WrapAdd(float[] left, float[] right, int loopFrames)
    {
        var wrapped = new float[loopFrames];
        var wrappedRight = new float[loopFrames];
        Array.Copy(left, wrapped, loopFrames);
        Array.Copy(right, wrappedRight, loopFrames);
        for (var i = loopFrames; i < left.Length; i++)
        {
            // Tail frames are summed in modulo the loop length, so a tail longer than the loop
            // wraps more than once.
            var j = (i - loopFrames) % loopFrames;
            wrapped[j] += left[i];
            wrappedRight[j] += right[i];
        }

        var peak = 0f;
        for (var i = 0; i < loopFrames; i++)
        {
            peak = Math.Max(peak, Math.Max(Math.Abs(wrapped[i]), Math.Abs(wrappedRight[i])));
        }

        return new Take { Left = wrapped, Right = wrappedRight, Peak = peak };
    }

    /// <summary>Linear fade at each end of the wrapped bars, so the joins are
    /// not a step; the body is untouched.</summary>
    private static double FadeAt(int i, int n)
    {
        // Loops of 64 samples or fewer are left unfaded, as the two ramps would overlap.
        if (n <= 2 * FadeSamples)
        {
            return 1.0;
        }

        // Ramps never reach zero: the first sample gets 1/32 and the last gets 1/32.
        return i < FadeSamples
            ? (i + 1) / (double)FadeSamples
            : i >= n - FadeSamples
                ? (n - i) / (double)FadeSamples
                : 1.0;
    }

    private static short Quantise(double value, Random random)
    {
        // Difference of two uniform values gives triangular dither spanning -1..1 LSB, added
        // before rounding; the clamp stops the sum wrapping when cast to short.
        var dither = random.NextDouble() - random.NextDouble();
        return (short)Math.Clamp(Math.Round(value * short.MaxValue + dither), short.MinValue, short.MaxValue);
    }
}
