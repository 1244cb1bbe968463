/*
 * Designs a Kaiser-windowed halfband lowpass FIR of length 4K+3. It keeps the full double taps and
 * a float copy of the nonzero side taps for the polyphase stages. Primary (71 taps) and Secondary
 * (23 taps) are shared instances, and MagnitudeAt evaluates the response of any design.
 */
namespace Selbevex.Audio.Dsp;

public sealed class HalfbandFilter
{
    public static readonly HalfbandFilter Primary = new(17, 8.2);
    public static readonly HalfbandFilter Secondary = new(5, 8.2);

    public int K { get; }
    public double[] Taps { get; }
    internal float[] Branch { get; }
    public int Length => 4 * K + 3;

    public HalfbandFilter(int k, double kaiserBeta)
    {
        if (k < 1) throw new ArgumentOutOfRangeException(nameof(k));
        K = k;
        int length = 4 * k + 3;
        int centre = 2 * k + 1;
        double[] taps = new double[length];
        double i0Beta = BesselI0(kaiserBeta);

        double sum = 0.0;
        for (int n = 0; n < length; n++)
        {
            int m = n - centre;
            if (m == 0)
            {
                taps[n] = 0.5;
            }
            else if ((m & 1) == 0)
            {
                taps[n] = 0.0;
            }
            else
            {
                double x = Math.PI * m / 2.0;
                double ideal = 0.5 * Math.Sin(x) / x;
                double relative = (2.0 * n / (length - 1)) - 1.0;
                double window = BesselI0(kaiserBeta * Math.Sqrt(Math.Max(0.0, 1.0 - (relative * relative)))) / i0Beta;
                taps[n] = ideal * window;
                sum += taps[n];
            }
        }

        // Holds the 2K+2 nonzero side taps, for example 36 when K is 17.
        float[] branch = new float[(2 * k) + 2];
        int b = 0;
        int weight = 0;
        while (b < length)
        {
            // Because the centre 2K+1 is odd, every even index is a nonzero side tap; scaling them
            // to sum to 0.5, plus the 0.5 centre, gives unity gain at DC.
            taps[b] *= 0.5 / sum;
            branch[weight++] = (float)taps[b];
            b += 2;
        }

        Taps = taps;
        Branch = branch;
    }

    public double MagnitudeAt(double normalisedHz)
    {
        double re = 0.0, im = 0.0;
        // normalisedHz is in cycles per sample, so 0.5 is the Nyquist frequency.
        double w = 2.0 * Math.PI * normalisedHz;
        for (int n = 0; n < Taps.Length; n++)
        {
            re += Taps[n] * Math.Cos(w * n);
            im -= Taps[n] * Math.Sin(w * n);
        }
        return Math.Sqrt(re * re + im * im);
    }

    private static double BesselI0(double x)
    {
        double sum = 1.0;
        double term = 1.0;
        double half = x / 2.0;
        // Sums the series ((x/2)^k / k!)^2, stopping once a term drops below 1e-17 of the total or
        // after 63 terms.
        for (int k = 1; k < 64; k++)
        {
            term *= half / k;
            double power = term * term;
            sum += power;
            if (power < sum * 1e-17) break;
        }
        return sum;
    }
}
