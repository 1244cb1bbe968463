using System;
using System.Runtime.CompilerServices;

namespace Selbevex.Audio;

/// <summary>The authoritative decoded sample plane every rendering path
/// reads. It is either directly owned PCM or a committed CompressedPcm; no
/// constructor, accessor or caller admits a second decoded representation.
/// Range reads of compressed buffers go through the decode path.</summary>
public sealed class PcmBuffer
{
    public static readonly PcmBuffer Empty = new([], []);

    /// <summary>
    /// Frames is the shorter channel, so extra samples in the longer array are never read.
    /// </summary>
    PcmBuffer(short[] left, short[] right) { RawLeft = left; RawRight = right; Frames = Math.Min(left.Length, right.Length); }
    PcmBuffer(CompressedPcm compressed) { Compressed = compressed; Frames = compressed.Frames; }

    public short[]? RawLeft { get; }
    public short[]? RawRight { get; }
    public CompressedPcm? Compressed { get; }
    public bool IsCompressed => Compressed is not null;
    public int Frames { get; }
    /// <summary>
    /// Hashes by reference identity, so equal contents in different arrays hash differently.
    /// </summary>
    public int IdentityHash => RuntimeHelpers.GetHashCode(RawLeft ?? (object)Compressed!);
    public long Bytes => Compressed?.Bytes ?? ((long)RawLeft!.Length + RawRight!.Length) * 2;
    public long RawBytes => Compressed?.RawBytes ?? ((long)RawLeft!.Length + RawRight!.Length) * 2;

    public static PcmBuffer FromArrays(short[] left, short[] right) => new(left, right);

    /// <summary>Commits fresh, exclusively owned PCM to either owned planes or
    /// one compressed snapshot. The caller gives up its arrays here.</summary>
    public static PcmBuffer Create(short[] left, short[] right, PcmStore store)
    {
        if (!AudioMemoryCompression.For(store)
            || Math.Min(left.Length, right.Length) == 0)
            return new(left, right);
        // Zero-length input stays raw, which keeps Empty and similar buffers free of codec state.
        return new(CompressedPcm.Encode(left, right, -1));
    }

    /// <summary>Takes ownership of a snapshot whose storage was already sealed
    /// by CompressedPcm.Encode.</summary>
    public static PcmBuffer FromCompressed(CompressedPcm compressed) => new(compressed);

    /// <summary>Identity key for per-buffer decode memos: the raw left array, or
    /// the compressed snapshot itself.</summary>
    public object Identity => RawLeft ?? (object)Compressed!;

    /// <summary>The whole body as arrays: a no-op for raw buffers, the cached full
    /// decode for compressed ones. Shared, so never mutate the result.</summary>
    public (short[] Left, short[] Right) ToArrays()
    {
        // The arrays are returned uncopied, so a caller writing to them changes this buffer.
        if (Compressed is null) return (RawLeft!, RawRight!);
        // Compressed buffers share one cached decode, which may be evicted and later re-decoded to
        // new arrays.
        return MaterializedPcm.Get(Compressed);
    }

    /// <summary>The body as fresh writable arrays, for offline editors that burn
    /// the signal back out. Compressed buffers decode to new arrays; raw buffers
    /// return copies so the caller's edits never alias shared stock.</summary>
    public (short[] Left, short[] Right) DecodeAll()
    {
        if (Compressed is null)
            return ((short[])RawLeft!.Clone(), (short[])RawRight!.Clone());
        return Compressed.DecodeAll();
    }

    /// <summary>One range read, transparent over the storage mode, straight into
    /// the caller's spans.</summary>
    public void CopyTo(long from, int count, Span<short> left, Span<short> right)
    {
        // The raw path throws when from exceeds int range or the range passes Frames.
        if (Compressed is not null) { Compressed.DecodeRange(from, count, left, right); return; }
        RawLeft.AsSpan((int)from, count).CopyTo(left);
        RawRight.AsSpan((int)from, count).CopyTo(right);
    }
}
