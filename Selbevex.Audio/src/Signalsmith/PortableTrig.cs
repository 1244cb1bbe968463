using System;

namespace Selbevex.Audio.Signalsmith
{
    // Managed sine/cosine built from the fdlibm kernels and a quadrant
    // selection, so the results do not depend on the platform's math library.
    static class PortableTrig
    {
        /// <summary>
        /// Pi/2 split into three parts so n * Pio2Hi stays exact and the reduced angle keeps
        /// precision for large n.
        /// </summary>
        const double Pio2Hi = 1.5707963267341256, Pio2Mid = 6.077100506303966E-11,
                     Pio2Lo = 2.0222662487959506E-21, InvPio2 = 0.6366197723675814;

        // fdlibm kernel polynomials on [-pi/4, pi/4].
        const double S1 = -0.16666666666666632, S2 = 0.00833333333332249,
                     S3 = -0.0001984126982985795, S4 = 0.0000027557313707070068,
                     S5 = -2.5050760253406863E-08, S6 = 1.58969099521155E-10,
                     C1 = 0.0416666666666666, C2 = -1.388888888887411E-3,
                     C3 = 2.480158728947673E-05, C4 = -2.7557314351390663E-07,
                     C5 = 2.087572321298175E-09, C6 = -1.1359647557788195E-11;

        public static float Cos(float angle) => (float)SinCos(angle, cosine: true);

        public static float Sin(float angle) => (float)SinCos(angle, cosine: false);

        // Reduces x by the nearest multiple of pi/2, subtracting pi/2 in three
        // pieces, then picks the kernel and sign from the quadrant.
        static double SinCos(double x, bool cosine)
        {
            // n is the nearest quadrant count, which leaves r within about [-pi/4, pi/4] as the
            // kernels require.
            double n = Math.Round(x * InvPio2);
            double r = x - n * Pio2Hi - n * Pio2Mid - n * Pio2Lo;
            // Masking the long keeps the quadrant in 0..3 for negative n too; e.g. n = -1 gives q
            // = 3.
            int q = (int)((long)n & 3);

            double sine = KernelSin(r), cos = KernelCos(r);

            // Sine is cosine shifted by three quadrants, so q + 3 reuses the cosine table; e.g. q
            // = 1 for sine gives 4, returning the kernel cosine.
            return (cosine ? q : q + 3) switch
            {
                0 or 4 => cos,
                1 or 5 => -sine,
                2 or 6 => -cos,
                _      => sine
            };
        }

        // fdlibm __kernel_sin. x is in [-pi/4, pi/4].
        static double KernelSin(double x)
        {
            double z = x * x, w = z * z;
            double r = S2 + z * (S3 + z * S4) + z * w * (S5 + z * S6);
            double v = z * x;
            return x + v * (S1 + z * r);
        }

        // fdlibm __kernel_cos. x is in [-pi/4, pi/4].
        static double KernelCos(double x)
        {
            double z = x * x;
            double w = z * z;
            double r = z * (C1 + z * (C2 + z * C3)) + w * w * (C4 + z * (C5 + z * C6));

            // Computes 1 - z/2 and restores the rounding lost in that subtraction through the
            // correction term, as the fdlibm kernel does.
            double hz = 0.5 * z;
            w = 1 - hz;
            return w + (1 - w - hz + z * r);
        }
    }
}
