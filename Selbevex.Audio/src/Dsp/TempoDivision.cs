/*
 * Describes a note length as a fraction of a whole note with straight, dotted or triplet feel and
 * converts it to beats, seconds, samples or Hz. It also keeps a table of 30 common divisions
 * sorted by length.
 */
namespace Selbevex.Audio.Dsp;

public readonly record struct TempoDivision(int Numerator, int Denominator, NoteFeel Feel = NoteFeel.Straight)
{
    /// <summary>
    /// A quarter note is one beat: 1/8 dotted gives 0.75 beats, 1/4 triplet 2/3.
    /// </summary>
    public double Beats => 4.0 * Numerator / Denominator * FeelFactor(Feel);

    public double Seconds(double bpm) => bpm > 0.0 ? Beats * 60.0 / bpm : 0.0;
    public double Samples(double bpm, double sampleRate) => Seconds(bpm) * sampleRate;
    /// <summary>
    /// 1/8 at 120 bpm is 0.25 s, so 4 Hz; bpm ≤ 0 gives 0 here and in Seconds.
    /// </summary>
    public double Hz(double bpm) => Seconds(bpm) is > 0.0 and var s ? 1.0 / s : 0.0;

    public string Label => Numerator + "/" + Denominator + Feel switch
    {
        NoteFeel.Dotted => ".",
        NoteFeel.Triplet => "t",
        _ => ""
    };

    public override string ToString() => Label;

    public static TempoDivision FromIndex(float index) =>
        Standard[Math.Clamp((int)MathF.Round(index), 0, Standard.Length - 1)];

    public static int NearestIndex(double seconds, double bpm)
    {
        int best = 0;
        double bestDistance = double.MaxValue;
        for (int i = 0; i < Standard.Length; i++)
        {
            // Distance is the log2 ratio, so twice and half as long count equally. On ties the
            // earlier, shorter entry wins. bpm ≤ 0 makes every distance infinite and returns 0.
            double distance = Math.Abs(Math.Log2(Math.Max(1e-9, seconds) / Standard[i].Seconds(bpm)));
            if (distance < bestDistance) { bestDistance = distance; best = i; }
        }
        return best;
    }

    private static double FeelFactor(NoteFeel feel) => feel switch
    {
        NoteFeel.Dotted => 1.5,
        NoteFeel.Triplet => 2.0 / 3.0,
        _ => 1.0
    };

    private static TempoDivision[] BuildStandard()
    {
        (int, int)[] basics = [
            (1, 64), (1, 32), (1, 16), (1, 8), (1, 4), (1, 2), (1, 1), (2, 1), (4, 1), (8, 1)
        ];
        List<TempoDivision> all = new();
        foreach ((int n, int d) in basics)
        {
            all.Add(new TempoDivision(n, d, NoteFeel.Triplet));
            all.Add(new TempoDivision(n, d, NoteFeel.Straight));
            all.Add(new TempoDivision(n, d, NoteFeel.Dotted));
        }
        // No two entries share a Beats value, so the order is fixed.
        all.Sort((a, b) => a.Beats.CompareTo(b.Beats));
        return all.ToArray();
    }

    public static readonly TempoDivision[] Standard = BuildStandard();
}
