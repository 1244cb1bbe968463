/*
 * Converts imported wavetable byte arrays to and from a compact container. Compress runs Encode,
 * decodes the result again, and keeps it only if it is smaller and decodes to the identical bytes;
 * otherwise it returns the input array itself. Decompress passes non-container data (including
 * null) through unchanged, decodes containers, and returns null for a malformed container. The
 * container is a 7-byte header followed by a deflated body: one predictor byte per frame, then
 * four residual byte planes. CompressTables applies Compress to every component that carries an
 * imported table, replacing the array in place.
 */
using System;
using System.IO;
using System.Buffers.Binary;
using System.IO.Compression;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Versioned lossless container for finite little-endian Import component arrays.
/// </summary>
/// <remarks>
/// Samples are stored as order-preserving integers of their float bits. Each frame picks one of seven
/// predictors; the zig-zag coded residuals are split into four byte planes and deflated.
/// </remarks>
public static partial class ImportedWavetableCodec
{
    private const byte Version = 1;
    private const int FrameLength = 1024, FrameBytes = FrameLength * sizeof(float);
    private const int MaxFrames = 256;
    /// <summary>
    /// The header holds the 4-byte magic, the version byte and a little-endian UInt16 frame count.
    /// </summary>
    private const int HeaderLength = 7, PredictorCount = 7;
    public static ReadOnlySpan<byte> Magic => "EZWT"u8;

    /// <summary>
    /// Only the length and the magic are checked here. The version and the frame count are
    /// validated in Decode.
    /// </summary>
    public static bool IsCompressed(byte[] data) => data != null && data.Length >= HeaderLength && data.AsSpan(0, Magic.Length).SequenceEqual(Magic);

    public static byte[] Compress(byte[] raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        // Arrays that are already packed, empty, not a whole number of 4096-byte frames, or longer
        // than 256 frames are returned as the same reference.
        if (IsCompressed(raw) || raw.Length == 0 || raw.Length % FrameBytes != 0 || raw.Length > MaxFrames * FrameBytes) return raw;
        try
        {
            byte[] packed = Encode(raw);
            // Packing has to be strictly smaller, and the probe has to reproduce the input byte
            // for byte; otherwise the raw array is kept.
            if (packed.Length >= raw.Length) return raw;
            byte[]? probe = Decompress(packed);
            if (probe == null || !probe.AsSpan().SequenceEqual(raw)) return raw;
            return packed;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException or IndexOutOfRangeException)
        {
            // Anything the codec cannot round-trip stays raw.
            return raw;
        }
    }

    public static void CompressTables(ModuleDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        foreach (var component in definition.Components)
            if (component.ImportedWavetable is not null)
                component.ImportedWavetable = Compress(component.ImportedWavetable);
    }

    /// <summary>Returns decoded raw bytes, null for rejected container content, and unchanged input otherwise.</summary>
    public static byte[]? Decompress(byte[]? data)
    {
        if (data == null || !IsCompressed(data)) return data;
        try { return Decode(data); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException or IndexOutOfRangeException) { return null; }
    }

    private static byte[] Decode(byte[] data)
    {
        if (data.Length < HeaderLength || data[4] != Version) throw new InvalidDataException("Unknown imported wavetable version.");
        int frames = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(5, 2));
        if (frames < 1 || frames > MaxFrames) throw new InvalidDataException("Imported wavetable frame count out of range.");
        // For 2 frames, count is 2048 and the body is 2 predictor bytes + 8192 residual bytes =
        // 8194.
        int count = frames * FrameLength, bodyLength = frames + count * 4;
        var body = new byte[bodyLength];
        using (var inflate = new DeflateStream(new MemoryStream(data, HeaderLength, data.Length - HeaderLength, false), CompressionMode.Decompress))
            for (int offset = 0; offset < body.Length;)
            {
                // Read can return fewer bytes than requested, so the loop keeps reading until the
                // body is full. A zero-byte read before then means the stream is truncated.
                int read = inflate.Read(body, offset, body.Length - offset);
                if (read <= 0) throw new InvalidDataException("An imported wavetable ended early.");
                offset += read;
            }

        var samples = new int[count];
        var raw = new byte[count * sizeof(float)];
        for (int frame = 0; frame < frames; frame++)
        {
            int predictor = body[frame];
            // Usable rejects predictors that reference earlier frames which do not exist yet: 4
            // and 5 need frame 1 or later, and 6 needs frame 2 or later.
            if (predictor >= PredictorCount || !Usable(predictor, frame)) throw new InvalidDataException("Unknown imported wavetable predictor.");
            for (int i = 0; i < FrameLength; ++i)
            {
                int index = frame * FrameLength + i;
                // Plane k starts at frames + k * count. The first plane carries bits 24 to 31 of
                // each residual.
                int residual = UnZigZag((uint)body[frames + index] << 24 | (uint)body[frames + count + index] << 16 |
                                        (uint)body[frames + 2 * count + index] << 8 | body[frames + 3 * count + index]);
                // Predict reads samples decoded earlier, so frames and samples have to be decoded
                // in order.
                int sample = residual + Predict(samples, frame, i, predictor);
                samples[index] = sample;
                // Ordered is its own inverse, so it maps the ordered integer back to float bits.
                // Non-negative values pass through unchanged; negative values keep the sign bit
                // and flip the other 31 bits, so -0f (0x80000000) becomes -1, just below +0f at 0.
                BinaryPrimitives.WriteInt32LittleEndian(raw.AsSpan(index * sizeof(float), sizeof(float)), Ordered(sample));
            }
        }
        return raw;
    }

    private static int Predict(int[] v, int f, int i, int predictor)
    {
        // In-frame history before index 0 counts as 0. Predictors 1 to 3 extrapolate from 1, 2 or
        // 3 previous samples. For example, predictor 2 with left 10 and the sample before it 7
        // predicts 13. Predictor 4 repeats the previous frame, 5 adds the in-frame slope to it,
        // and 6 extrapolates linearly from two earlier frames.
        int x = f * FrameLength + i, left = i > 0 ? v[x - 1] : 0;
        return predictor switch
        {
            0 => 0,
            1 => left,
            2 => left + left - (i > 1 ? v[x - 2] : 0),
            3 => 3 * left - 3 * (i > 1 ? v[x - 2] : 0) + (i > 2 ? v[x - 3] : 0),
            4 => v[x - FrameLength],
            5 => v[x - FrameLength] + left - (i > 0 ? v[x - FrameLength - 1] : 0),
            _ => 2 * v[x - FrameLength] - v[x - 2 * FrameLength],
        };
    }

    private static bool Usable(int p, int f) => p is 4 or 5 ? f > 0 : p == 6 ? f > 1 : true;
    private static int Ordered(int bits) => bits ^ ((bits >> 31) & int.MaxValue);
    /// <summary>
    /// ZigZag maps 0, -1, 1, -2 to 0, 1, 2, 3, so small residuals of either sign have small
    /// unsigned values. UnZigZag reverses this mapping.
    /// </summary>
    private static uint ZigZag(int v) => unchecked((uint)((v << 1) ^ (v >> 31)));
    private static int UnZigZag(uint r) => unchecked((int)((int)(r >> 1) ^ -(int)(r & 1)));
}
