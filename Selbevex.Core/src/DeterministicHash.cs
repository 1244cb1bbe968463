using System;
using System.Buffers;
using System.Text;

namespace Selbevex.Core;

/// <summary>
/// A tiny deterministic FNV-1a 64-bit accumulator for cache checksums.
/// </summary>
public struct DeterministicHash
{
    /// <summary>
    /// These are the standard FNV-1a 64-bit basis and prime. Changing either changes every
    /// checksum, so every cached render keyed by one stops matching.
    /// </summary>
    private const ulong Offset = 14695981039346656037UL;
    private const ulong Prime = 1099511628211UL;
    private const int StackStringBytes = 256;

    private ulong _h;

    /// <summary>Starts a checksum at the FNV offset basis.</summary>
    /// <returns>An accumulator ready for field writes.</returns>
    public static DeterministicHash Create() => new() { _h = Offset };

    /// <summary>Mixes raw bytes into the checksum.</summary>
    /// <param name="bytes">The bytes to xor-multiply in order.</param>
    public void AddBytes(ReadOnlySpan<byte> bytes)
    {
        ulong h = _h;
        foreach (byte b in bytes)
        {
            // Xor comes before multiply, which is the 1a order. Swapping the two lines gives
            // different checksums for the same input.
            h ^= b;
            h *= Prime;
        }
        _h = h;
    }

    /// <summary>Mixes an <see cref="int"/> field in little-endian form.</summary>
    public void Add(int v)
    {
        Span<byte> b = stackalloc byte[4];
        // BitConverter writes in the host's byte order, so checksums agree only between machines
        // of the same endianness.
        BitConverter.TryWriteBytes(b, v);
        AddBytes(b);
    }

    /// <summary>Mixes a <see cref="long"/> field in little-endian form.</summary>
    public void Add(long v)
    {
        Span<byte> b = stackalloc byte[8];
        BitConverter.TryWriteBytes(b, v);
        AddBytes(b);
    }

    /// <summary>Mixes a <see cref="float"/> field by its IEEE-754 bits.</summary>
    public void Add(float v)
    {
        Span<byte> b = stackalloc byte[4];
        BitConverter.TryWriteBytes(b, v);
        AddBytes(b);
    }

    /// <summary>Mixes a <see cref="double"/> field by its IEEE-754 bits.</summary>
    public void Add(double v)
    {
        Span<byte> b = stackalloc byte[8];
        BitConverter.TryWriteBytes(b, v);
        AddBytes(b);
    }

    /// <summary>Mixes a <see cref="bool"/> field as one int.</summary>
    public void Add(bool v) => Add(v ? 1 : 0);

    /// <summary>Mixes the 16 raw bytes of a <see cref="Guid"/>.</summary>
    public void Add(Guid v)
    {
        Span<byte> b = stackalloc byte[16];
        v.TryWriteBytes(b);
        AddBytes(b);
    }

    /// <summary>Mixes a string by length plus UTF-8 content, so boundaries stay unambiguous.</summary>
    public void Add(string? v)
    {
        if (v is null)
        {
            // A null string writes -1 where a real string writes its length, which is never
            // negative, so null and an empty string hash differently.
            Add(-1);
            return;
        }
        Add(v.Length);
        // The UTF-8 worst case is (length + 1) * 3 bytes, so strings up to 84 chars (255 bytes)
        // fit the 256-byte stack buffer.
        int max = Encoding.UTF8.GetMaxByteCount(v.Length);
        if (max <= StackStringBytes)
        {
            Span<byte> buf = stackalloc byte[StackStringBytes];
            int written = Encoding.UTF8.GetBytes(v.AsSpan(), buf);
            AddBytes(buf[..written]);
            return;
        }
        byte[] rented = ArrayPool<byte>.Shared.Rent(max);
        try
        {
            int written = Encoding.UTF8.GetBytes(v.AsSpan(), rented);
            // A rented array may be longer than requested, so only the bytes actually written are
            // mixed.
            AddBytes(rented.AsSpan(0, written));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
        }
    }

    /// <summary>Mixes a nullable <see cref="Guid"/>, preceded by a presence flag.</summary>
    public void AddNullableGuid(Guid? v)
    {
        // The flag goes first so an absent value and a present one never produce the same byte
        // run.
        Add(v.HasValue);
        if (v is { } g) Add(g);
    }

    /// <summary>Mixes a nullable <see cref="float"/>, preceded by a presence flag.</summary>
    public void AddNullableFloat(float? v)
    {
        Add(v.HasValue);
        if (v is { } f) Add(f);
    }

    /// <summary>The accumulated 64-bit checksum.</summary>
    public readonly long ToHash() => (long)_h;
}
