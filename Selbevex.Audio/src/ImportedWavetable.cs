using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Selbevex.Audio;

/// <summary>Decodes a user-imported wavetable, cached by buffer identity.</summary>
/// <remarks>
/// An imported bank is stored as LITTLE-ENDIAN single floats on its component, raw or through
/// <see cref="ImportedWavetableCodec"/>, and every voice samples one only after a <c>WavetableMips.Build</c>;
/// building that per voice per block would allocate on the audio thread, so the decoded table is cached.
///
/// Non-finite samples become silence, and a buffer that is not a whole number of frames arrives as <c>null</c>.
/// </remarks>
internal static class ImportedWavetable
{
    /// <summary>
    /// One frame is 1024 single floats, 4096 bytes.
    /// </summary>
    private const int FrameBytes = 1024 * sizeof(float);
    /// <summary>
    /// 256 frames, 1 MiB in all, the same ceiling the codec enforces.
    /// </summary>
    private const int MaxBytes = 256 * FrameBytes;

    /// <summary>
    /// Keyed by array identity rather than content, and held weakly, so an entry goes when its byte
    /// array is collected; an array changed in place keeps its old table.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<byte[], WavetableBank.Table> Cache = new();

    public static WavetableBank.Table? Read(byte[]? bytes)
    {
        // The shape check runs before the cache lookup, so bytes that are neither a container nor
        // whole frames never get an entry.
        if (bytes == null || (!ImportedWavetableCodec.IsCompressed(bytes) && !IsRaw(bytes))) return null;
        if (Cache.TryGetValue(bytes, out var hit)) return hit;
        byte[]? raw = ImportedWavetableCodec.Decompress(bytes);
        // A container that decodes to a length that is not whole frames is rejected as well.
        if (raw == null || !IsRaw(raw)) return null;

        return Cache.GetValue(bytes, _ =>
        {
            int frames = raw.Length / FrameBytes;
            var data = new float[frames][];

            for (int frame = 0; frame < frames; frame++)
            {
                var row = new float[1024];
                for (int i = 0; i < 1024; i++)
                {
                    float sample = BinaryPrimitives.ReadSingleLittleEndian(raw.AsSpan((frame * 1024 + i) * 4, 4));
                    // Infinities and NaN become silence so one bad sample cannot poison the mip
                    // build.
                    row[i] = float.IsFinite(sample) ? sample : 0f;
                }
                data[frame] = row;
            }

            return new WavetableBank.Table
            {
                Name = "Imported wavetable",
                Frames = data,
                Mips = WavetableMips.Build(data),
            };
        });
    }

    // 256 x 1024 x 4 bytes is the codec's export ceiling; anything longer is not ours to read.
    private static bool IsRaw(byte[] bytes) =>
        bytes.Length is > 0 and <= MaxBytes &&
        bytes.Length % FrameBytes == 0;
}
