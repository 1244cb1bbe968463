using System;
using System.Threading;

namespace Selbevex.Audio;

/// <summary>
/// A sealed, lossless snapshot of 16-bit stereo PCM, stored as one <see cref="PcmBlockCodec"/>
/// frame per <see cref="PcmBlockCodec.BlockFrames"/> frames. Range reads decode only the blocks
/// they touch, so a buffer can be read anywhere without decoding all of it.
/// </summary>
public sealed class CompressedPcm
{
    private readonly byte[] _data;
    /// <summary>Start of each block's frame in <see cref="_data"/>, plus the end as a last entry.</summary>
    private readonly int[] _offsets;

    private CompressedPcm(byte[] data, int[] offsets, int frames)
    {
        _data = data;
        _offsets = offsets;
        Frames = frames;
    }

    public int Frames { get; }

    /// <summary>Bytes held: the coded frames and the block index.</summary>
    public long Bytes => _data.Length + (long)_offsets.Length * sizeof(int);

    /// <summary>Bytes the same PCM takes decoded, two 16-bit planes.</summary>
    public long RawBytes => (long)Frames * 2 * sizeof(short);

    /// <summary>
    /// Codes the first <paramref name="frames"/> frames of both planes; a negative count takes
    /// the shorter plane's length.
    /// </summary>
    public static CompressedPcm Encode(short[] left, short[] right, int frames)
    {
        int n = Math.Min(left.Length, right.Length);
        if (frames >= 0) n = Math.Min(n, frames);
        int blocks = (n + PcmBlockCodec.BlockFrames - 1) / PcmBlockCodec.BlockFrames;
        var offsets = new int[blocks + 1];
        var encoder = new PcmBlockCodec.Encoder();
        var sink = encoder.Sink;
        byte[] data = new byte[Math.Max(64, n)];
        int length = 0;
        for (int b = 0; b < blocks; b++)
        {
            int from = b * PcmBlockCodec.BlockFrames;
            int count = Math.Min(PcmBlockCodec.BlockFrames, n - from);
            sink.Reset();
            encoder.EncodeBlock(left.AsSpan(from, count), right.AsSpan(from, count), count, b);
            if (length + sink.Length > data.Length) Array.Resize(ref data, Math.Max(data.Length * 2, length + sink.Length));
            sink.Buffer.AsSpan(0, sink.Length).CopyTo(data.AsSpan(length));
            offsets[b] = length;
            length += sink.Length;
        }
        offsets[blocks] = length;
        return new CompressedPcm(data.AsSpan(0, length).ToArray(), offsets, n);
    }

    /// <summary>The whole snapshot decoded to fresh arrays.</summary>
    public (short[] Left, short[] Right) DecodeAll()
    {
        var left = new short[Frames];
        var right = new short[Frames];
        DecodeRange(0, Frames, left, right);
        return (left, right);
    }

    /// <summary>
    /// Decodes <paramref name="count"/> frames from <paramref name="from"/> into the spans. The
    /// range must lie inside the snapshot.
    /// </summary>
    public void DecodeRange(long from, int count, Span<short> left, Span<short> right)
    {
        if (from < 0 || count < 0 || from + count > Frames)
            throw new ArgumentOutOfRangeException(nameof(from), "The range passes the end of the buffer.");
        if (left.Length < count || right.Length < count)
            throw new ArgumentException("The spans are shorter than the range.");
        var decoder = PcmBlockCodec.Decoder.ForThisThread;
        Span<short> blockL = stackalloc short[PcmBlockCodec.BlockFrames];
        Span<short> blockR = stackalloc short[PcmBlockCodec.BlockFrames];
        int done = 0;
        while (done < count)
        {
            long frame = from + done;
            int block = (int)(frame / PcmBlockCodec.BlockFrames);
            int within = (int)(frame - (long)block * PcmBlockCodec.BlockFrames);
            int decoded = decoder.DecodeFrame(_data, _offsets[block], blockL, blockR);
            Interlocked.Increment(ref AudioMemoryCompression.Stats.BlocksDecoded);
            int take = Math.Min(decoded - within, count - done);
            blockL.Slice(within, take).CopyTo(left.Slice(done));
            blockR.Slice(within, take).CopyTo(right.Slice(done));
            done += take;
        }
    }
}
