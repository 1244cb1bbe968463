// Stand-in for the Signalsmith Stretch library (a third-party C++ time-stretch and pitch-shift
// library that no package registry serves): the cheaper of its two presets.

namespace Selbevex.Core.Players;

/// <summary>Builds stretchers on the cheaper preset: a shorter block, so less work and less latency.</summary>
public static class SignalsmithLiteSettingsSource
{
    public static SignalsmithStretch Create(int channels, int sampleRate)
    {
        var stretch = new SignalsmithStretch(1);
        stretch.Configure(channels, sampleRate, 0.06);
        return stretch;
    }
}
