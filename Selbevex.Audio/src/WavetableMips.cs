namespace Selbevex.Audio;

/// <summary>
/// Band-limited copies of a table's frames, one level per octave: level <c>k</c> keeps the
/// harmonics up to <c>FrameSize / 2 &gt;&gt; k</c>, so a voice reading the level its pitch picks never
/// folds a partial past Nyquist.
/// </summary>
public sealed class WavetableMips
{
    private WavetableMips(float[][][] levels) => Levels = levels;

    /// <summary>[level][frame][sample]; every frame as long as the source frames.</summary>
    public float[][][] Levels { get; }

    /// <summary>The level whose top harmonic stays under Nyquist at <paramref name="cyclesPerSample"/>.</summary>
    public int LevelFor(double cyclesPerSample)
    {
        var size = Levels[0][0].Length;
        // The top harmonic h of level k plays at h * inc; level k keeps size/2 >> k harmonics.
        var level = (int)Math.Ceiling(Math.Log2(Math.Max(1e-9, cyclesPerSample * size)));
        return Math.Clamp(level, 0, Levels.Length - 1);
    }

    /// <summary>The levels of <paramref name="frames"/> (each a power-of-two length, all alike).</summary>
    public static WavetableMips Build(float[][] frames)
    {
        var size = frames[0].Length;
        var count = (int)Math.Log2(size);
        var levels = new float[count][][];
        for (var k = 0; k < count; k++) levels[k] = new float[frames.Length][];
        var re = new float[size];
        var im = new float[size];
        var lr = new float[size];
        var li = new float[size];
        for (var f = 0; f < frames.Length; f++)
        {
            Array.Copy(frames[f], re, size);
            Array.Clear(im);
            SpectrumMath.Fft(re, im);
            for (var k = 0; k < count; k++)
            {
                var top = (size / 2) >> k;
                Array.Clear(lr);
                Array.Clear(li);
                // Bin 0 (DC) is dropped: an oscillator's frames ride on zero.
                for (var h = 1; h <= top && h < size / 2; h++)
                {
                    lr[h] = re[h]; li[h] = im[h];
                    lr[size - h] = re[size - h]; li[size - h] = im[size - h];
                }
                levels[k][f] = Inverse(lr, li);
            }
        }
        return new WavetableMips(levels);
    }

    /// <summary>The real signal of a spectrum (conjugate, forward transform, conjugate, scale).</summary>
    internal static float[] Inverse(float[] re, float[] im)
    {
        var size = re.Length;
        var r = (float[])re.Clone();
        var i = new float[size];
        for (var n = 0; n < size; n++) i[n] = -im[n];
        SpectrumMath.Fft(r, i);
        for (var n = 0; n < size; n++) r[n] /= size;
        return r;
    }
}
