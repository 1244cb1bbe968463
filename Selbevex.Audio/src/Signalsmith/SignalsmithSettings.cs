/*
 * Shared stretcher configuration: a fixed seed and the default preset, so that the live and full
 * offline paths build identically seeded stretchers, plus the offline sample rate.
 */
using System.Numerics;
using Selbevex.Core.Players;

namespace Selbevex.Audio.Signalsmith
{
    static class SignalsmithSettings
    {
        public const int OfflineSampleRate = 44100;
        public const uint Seed = 1;
        public const int LiveLatencyFrames44k = 5292;

        public static SignalsmithStretch CreateFull(int channels, int sampleRate)
        {
            var stretch = new SignalsmithStretch(Seed);
            stretch.PresetDefault(channels, sampleRate, false);
            return stretch;
        }

    }
}
