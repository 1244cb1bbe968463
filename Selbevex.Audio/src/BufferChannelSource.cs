using System;
using Selbevex.Audio;

namespace Selbevex.Audio;

/// <summary>
/// One decoded channel of an audio buffer as a resample source. The buffer may be
/// compressed, so reading decodes on demand through a <see cref="PcmReader"/>.
/// </summary>
public readonly struct BufferChannelSource : IResampleSource
{
    private readonly PcmBuffer _buffer;
    private readonly PcmReader _reader;
    private readonly bool _right;

    public BufferChannelSource(PcmBuffer buffer, PcmReader reader, bool right)
    {
        _buffer = buffer;
        _reader = reader;
        _right = right;
    }

    public void Read(long start, Span<float> destination)
    {
        for (int i = 0; i < destination.Length; i++)
        {
            _reader.Get(_buffer, start + i, out short l, out short r);
            // Samples are 16-bit, so scaling by 1/32768 maps -32768 to exactly -1 and 32767 to
            // just under 1.
            destination[i] = (_right ? r : l) * (1f / 32768f);
        }
    }
}
