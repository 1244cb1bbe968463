namespace Selbevex.Audio.WavPack
{
    /// <summary>
    /// Constants of the WavPack block format: header flag bits, metadata sub-block ids and the
    /// decorrelation history size.
    /// </summary>
    internal static class Defines
    {
        // -- Header flags
        /// <summary>Low two bits: bytes per sample minus one (1 for 16-bit).</summary>
        internal const int BYTES_STORED = 3;
        internal const int MONO_FLAG = 4;
        internal const int HYBRID_FLAG = 8;
        internal const int JOINT_STEREO = 0x10;
        internal const int CROSS_DECORR = 0x20;
        internal const int HYBRID_SHAPE = 0x40;
        internal const int FLOAT_DATA = 0x80;
        internal const int INT32_DATA = 0x100;
        internal const int HYBRID_BITRATE = 0x200;
        internal const int HYBRID_BALANCE = 0x400;
        internal const int INITIAL_BLOCK = 0x800;
        internal const int FINAL_BLOCK = 0x1000;
        internal const int SHIFT_LSB = 13;
        internal const long SHIFT_MASK = 0x1fL << SHIFT_LSB;
        internal const int MAG_LSB = 18;
        internal const int SRATE_LSB = 23;
        internal const long SRATE_MASK = 0xfL << SRATE_LSB;

        // -- Metadata sub-block ids; the top two bits of the id byte are the size flags.
        internal const int ID_UNIQUE = 0x3f;
        internal const int ID_ODD_SIZE = 0x40;
        internal const int ID_LARGE = 0x80;
        internal const int ID_DECORR_TERMS = 0x2;
        internal const int ID_DECORR_WEIGHTS = 0x3;
        internal const int ID_DECORR_SAMPLES = 0x4;
        internal const int ID_ENTROPY_VARS = 0x5;
        internal const int ID_HYBRID_PROFILE = 0x6;
        internal const int ID_WV_BITSTREAM = 0xa;

        /// <summary>History ring size of the decorrelation terms; a power of two.</summary>
        internal const int MAX_TERM = 8;
    }
}
