/*
 * Packs whole frames of raw little-endian 32-bit samples into a compressed container. Each sample
 * is read as an int through Ordered, and each frame picks the predictor whose zig-zag residuals
 * sum smallest. The body holds one predictor byte per frame, then the residuals split into four
 * byte planes. Magic, version and a 16-bit frame count precede the deflated body.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Selbevex.Audio;

public static partial class ImportedWavetableCodec
{
    /// <summary>
    /// The container for whole raw frames: each frame takes the predictor whose zig-zag residuals
    /// are smallest, the residuals go into four byte planes (high byte first) and the body is deflated.
    /// </summary>
    private static byte[] Encode(byte[] raw)
    {
        int frames = raw.Length / FrameBytes, count = frames * FrameLength;
        if (frames < 1 || frames > MaxFrames || raw.Length != frames * FrameBytes) throw new ArgumentException("Not whole imported wavetable frames.", nameof(raw));
        var samples = new int[count];
        for (int i = 0; i < count; i++) samples[i] = Ordered(BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(i * sizeof(float), sizeof(float))));

        // Layout: frames predictor bytes, then four planes of count bytes each; with 2 frames the
        // body is 2 + 8 × FrameLength bytes.
        var body = new byte[frames + count * 4];
        for (int frame = 0; frame < frames; frame++)
        {
            int best = 0;
            ulong bestCost = ulong.MaxValue;
            for (int predictor = 0; predictor < PredictorCount; predictor++)
            {
                if (!Usable(predictor, frame)) continue;
                // The sum is kept in a ulong so adding many uint residuals cannot wrap.
                ulong cost = 0;
                for (int i = 0; i < FrameLength; i++)
                    cost += ZigZag(unchecked(samples[frame * FrameLength + i] - Predict(samples, frame, i, predictor)));
                // Strict less-than keeps the lowest-numbered predictor on ties.
                if (cost < bestCost) (best, bestCost) = (predictor, cost);
            }
            body[frame] = (byte)best;
            for (int i = 0; i < FrameLength; i++)
            {
                int index = frame * FrameLength + i;
                uint residual = ZigZag(unchecked(samples[index] - Predict(samples, frame, i, best)));
                // Residual 0x01020304 puts 01, 02, 03 and 04 at the same index of planes zero to
                // three.
                body[frames + index] = (byte)(residual >> 24);
                body[frames + count + index] = (byte)(residual >> 16);
                body[frames + 2 * count + index] = (byte)(residual >> 8);
                body[frames + 3 * count + index] = (byte)residual;
            }
        }

        using var output = new MemoryStream();
        output.Write(Magic);
        output.WriteByte(Version);
        Span<byte> header = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(header, (ushort)frames);
        output.Write(header);
        // Disposing the deflate stream before ToArray flushes its last block; leaveOpen keeps
        // output readable.
        using (var deflate = new DeflateStream(output, CompressionLevel.SmallestSize, leaveOpen: true)) deflate.Write(body);
        return output.ToArray();
    }
}
