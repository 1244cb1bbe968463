/*
 * Named pitch constants for the demo song, given as MIDI note numbers where C4 is 60 and each
 * semitone adds one.
 */
namespace Selbevex.Audio
{
    public static partial class CerebrumDemoSong
    {
        // Pitch shorthands.
        private const float D1 = 26f;
        private const float A1 = 33f;
        private const float C2 = 36f;
        private const float D2 = 38f;
        private const float G3 = 55f;
        private const float A3 = 57f;
        private const float Bb3 = 58f;
        private const float C4 = 60f;
        private const float D4 = 62f;
        private const float F4 = 65f;
        /// <summary>
        /// D3 and A2 are listed out of pitch order.
        /// </summary>
        private const float D3 = 50f;
        private const float A2 = 45f;
        /// <summary>
        /// This holds the same value as C4.
        /// </summary>
        private const float AnyPitch = 60f;
    }
}
