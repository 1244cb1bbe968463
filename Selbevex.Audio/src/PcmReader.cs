using System;

namespace Selbevex.Audio;

/// <summary>
/// Frame-at-a-time reads of a <see cref="PcmBuffer"/>. Raw planes are indexed directly; a
/// compressed buffer is decoded a codec block at a time through <see cref="PcmBuffer.CopyTo"/>,
/// and the block is kept so the frames after it read from memory. The kept block lives in this
/// value, so a read loop copies the reader into a local and reads through that.
/// </summary>
public struct PcmReader
{
    private object? _identity;
    private long _start;
    private int _count;
    private short[]? _left;
    private short[]? _right;

    public void Get(PcmBuffer buffer, long frame, out short left, out short right)
    {
        if (!buffer.IsCompressed)
        {
            left = buffer.RawLeft![frame];
            right = buffer.RawRight![frame];
            return;
        }
        if (!ReferenceEquals(_identity, buffer.Identity) || frame < _start || frame >= _start + _count)
        {
            if ((ulong)frame >= (ulong)buffer.Frames) throw new ArgumentOutOfRangeException(nameof(frame));
            _left ??= new short[PcmBlockCodec.BlockFrames];
            _right ??= new short[PcmBlockCodec.BlockFrames];
            _start = frame - frame % PcmBlockCodec.BlockFrames;
            _count = (int)Math.Min(PcmBlockCodec.BlockFrames, buffer.Frames - _start);
            buffer.CopyTo(_start, _count, _left, _right);
            _identity = buffer.Identity;
        }
        left = _left![frame - _start];
        right = _right![frame - _start];
    }
}
