using Selbevex.Core;

namespace Selbevex.Audio
{
    /// <summary>
    /// Appends additional named drum kit wave banks (Trap, Vintage) after the built-in kit.
    /// </summary>
    public static partial class DrumKitWaveBanks
    {
        public const int TrapKitBaseSlot = 0;
        public const int VintageKitBaseSlot = 9;

        /// <summary>Append built-in Trap and Vintage kits in a fixed order.</summary>
        public static void AppendAll(Song song)
        {
            // Order matters: Trap goes first and Vintage second, matching TrapKitBaseSlot 0 and
            // VintageKitBaseSlot 9.
            AppendTrapKit(song);
            AppendVintageKit(song);
        }
    }
}
