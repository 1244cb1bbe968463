using System.Runtime.CompilerServices;

namespace Selbevex.Audio
{
    internal static partial class TrapKitSampleData
    {
        /// <summary>Key, display name and sample rate of each kit
        /// entry.</summary>
        public static readonly (string File, string Name, int Rate)[] Entries =
        {
            ("Kick",     "Kick (Bounce)",       44100),
            ("Snare",    "Snare (Bounce)",      44100),
            ("Clap",     "Clap (Bounce)",       44100),
            ("ClosedHat","Closed Hat (Bounce)", 44100),
            ("OpenHat",  "Open Hat (Bounce)",   44100),
            ("Sub808",   "808 (Bounce, punch)", 44100),
            ("HighTom",  "High Tom (Bounce)",   44100),
            ("LowTom",   "Low Tom (Bounce)",    44100),
            ("Cymbal",   "Cymbal FX (Bounce)",  44100),
        };
    }
}
