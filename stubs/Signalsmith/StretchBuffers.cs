// Stand-in for the Signalsmith Stretch library (a third-party C++ time-stretch and pitch-shift
// library that no package registry serves): the channel-buffer view its process calls take.

namespace Selbevex.Core.Players;

/// <summary>Channels of float samples, read or written from <see cref="Offset"/> on.</summary>
public readonly struct StretchBuffers
{
    public StretchBuffers(float[][] channels, int offset)
    {
        Channels = channels;
        Offset = offset;
    }

    public float[][] Channels { get; }
    public int Offset { get; }
}
