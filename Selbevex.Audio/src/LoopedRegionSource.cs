using System;

namespace Selbevex.Audio;

/// <summary>
/// A loop region as a resample source that has no edges to interpolate across: the region is one
/// period of a waveform, so reading past either end wraps to the other instead of to silence,
/// and wanders as far in either direction as the playback rate asks.
/// </summary>
public readonly struct LoopedRegionSource : IResampleSource
{
    private readonly short[] _data;
    private readonly int _start;
    private readonly int _length;
    private readonly bool _reverse;

    // The compressed-buffer counterpart: no decoded array, the source asks the reader for frames.
    private readonly PcmBuffer _buffer;
    private readonly PcmReader _reader;
    private readonly bool _right;

    /// <remarks>
    /// <paramref name="reverse"/> reads the region back to front.
    /// </remarks>
    public LoopedRegionSource(short[] data, int start, int end, bool reverse = false)
    {
        // Clamping start first lets end be clamped against it, so the length is never negative; an
        // inverted or out-of-range region becomes empty.
        start = Math.Clamp(start, 0, data.Length);
        end = Math.Clamp(end, start, data.Length);
        _data = data;
        _start = start;
        _length = end - start;
        _reverse = reverse;
    }

    /// <summary>
    /// A buffer's region. An uncompressed buffer is read from its raw channel directly; a
    /// compressed one is decoded frame by frame through <paramref name="reader"/>.
    /// </summary>
    public LoopedRegionSource(PcmBuffer buffer, PcmReader reader, bool right, int start, int end, bool reverse = false)
    {
        start = Math.Clamp(start, 0, buffer.Frames);
        end = Math.Clamp(end, start, buffer.Frames);
        _start = start;
        _length = end - start;
        _reverse = reverse;
        // With no compressed data the raw channel array is used, and the reader path stays off
        // because _buffer is left null.
        if (buffer.Compressed == null)
        {
            _data = right ? buffer.RawRight : buffer.RawLeft;
            return;
        }
        // An empty array rather than null, so the struct never holds a null _data even when reads
        // go through the reader.
        _data = Array.Empty<short>();
        _buffer = buffer;
        _reader = reader;
        _right = right;
    }

    /// <summary>The region's length in frames. Zero means there is nothing to read.</summary>
    public int Length => _length;

    public void Read(long start, Span<float> destination)
    {
        if (_length == 0)
        {
            destination.Clear();
            return;
        }

        // Wrap the incoming position into the region once, then advance within it without modulo.
        // The incoming position can be negative or far past the end; after this one reduction
        // the position only steps forward by one and wraps back to zero at the region's end.
        int position = (int)(start % _length);
        // C# remainder keeps the dividend's sign, so start -3 with length 10 gives -3, which this
        // shifts to 7.
        if (position < 0) position += _length;

        if (_buffer != null)
        {
            PcmReader reader = _reader;
            for (int i = 0; i < destination.Length; i++)
            {
                // Reverse mirrors the wrapped position: with length 10, position 0 reads the last
                // frame of the region and position 9 reads the first.
                reader.Get(_buffer, _start + (_reverse ? _length - 1 - position : position),
                    out short l, out short r);
                destination[i] = (_right ? r : l) * (1f / 32768f);
                if (++position == _length) position = 0;
            }
            return;
        }

        short[] data = _data;
        for (int i = 0; i < destination.Length; i++)
        {
            destination[i] = data[_start + (_reverse ? _length - 1 - position : position)] * (1f / 32768f);
            if (++position == _length) position = 0;
        }
    }
}
