using System;

namespace Selbevex.Audio.WavPack
{
    /// <summary>
    /// The fixed-point logarithm helpers of the WavPack entropy coder: log2 and exp2 in 1/256ths,
    /// used for the hybrid levels and for the logarithmic metadata values.
    /// </summary>
    internal static class WordsUtils
    {
        /// <summary>log2(1 + i/256) in 1/256ths, rounded.</summary>
        private static readonly byte[] log2_table = BuildTable(i => 256 * Math.Log2(1 + i / 256.0));

        /// <summary>2^(i/256) - 1 in 1/256ths, rounded.</summary>
        private static readonly byte[] exp2_table = BuildTable(i => 256 * Math.Pow(2, i / 256.0) - 256);

        private static byte[] BuildTable(Func<int, double> f)
        {
            byte[] table = new byte[256];
            // The largest entries round to 255, so every value fits a byte.
            for (int i = 0; i < 256; i++) table[i] = (byte)Math.Round(f(i));
            return table;
        }

        /// <summary>Number of bits up to and including the highest set bit.</summary>
        private static int nbits(uint value)
        {
            int n = 0;
            for (; value != 0; value >>= 1) n++;
            return n;
        }

        /// <summary>
        /// log2 of a non-negative value, in 1/256ths, biased so that 0 gives 0: mylog2(1) is 256
        /// and mylog2(256) is 9 * 256.
        /// </summary>
        internal static int mylog2(int value)
        {
            uint avalue = (uint)value;
            // A small upward nudge (1/512) before taking the log, as the format specifies.
            avalue += avalue >> 9;
            int dbits = nbits(avalue);
            // Nine significant bits: the top one is implied and the next eight index the table.
            int mantissa = dbits <= 9 ? (int)(avalue << (9 - dbits)) : (int)(avalue >> (dbits - 9));
            return (dbits << 8) + log2_table[mantissa & 0xff];
        }

        /// <summary>
        /// The inverse of <see cref="mylog2"/>, to within its precision, for either sign:
        /// exp2s(mylog2(x)) is close to x, and exp2s(0) is 0.
        /// </summary>
        internal static int exp2s(int log)
        {
            if (log < 0) return -exp2s(-log);

            int value = exp2_table[log & 0xff] | 0x100;
            log >>= 8;
            return log <= 9 ? value >> (9 - log) : value << (log - 9);
        }
    }
}
