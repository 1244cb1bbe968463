using System.Buffers;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Selbevex.Core;

/// <summary>
/// A song serialized at the moment it was asked for, with its large byte, short and float arrays left out:
/// each is written as a null in the skeleton and its position is recorded, in the order it was met. When the
/// capture is written out, each null is replaced by the array's own JSON.
///
/// The traversal is SongSerializer.Options's, with the deferring converters added.
/// </summary>
public sealed class SongCapture
{
    /// <summary>Arrays taking at least this many bytes in memory are deferred; smaller ones are written in
    /// place.</summary>
    public const int DeferThresholdBytes = 4096;

    /// <summary>
    /// The length of the null written in a deferred array's place.
    /// </summary>
    private const int PlaceholderLength = 4;
    /// <summary>
    /// This may be longer than skeletonLength; only the first skeletonLength bytes are JSON.
    /// </summary>
    private readonly byte[] skeleton;
    private readonly int skeletonLength;
    /// <summary>
    /// End is the offset just past each written null. The entries are in ascending order, which
    /// WriteTo's copying relies on.
    /// </summary>
    private readonly List<(int End, Array Values)> deferred;

    /// <summary>
    /// Per thread, so captures on different threads never share a list.
    /// </summary>
    [ThreadStatic] private static List<(int End, Array Values)> collecting;
    /// <summary>
    /// Only this writer defers. Arrays serialized through any other writer are written in place.
    /// </summary>
    [ThreadStatic] private static Utf8JsonWriter collectingWriter;
    private static JsonSerializerOptions captureOptions;

    /// <summary>
    /// The size of the last remembered skeleton, so that the next capture's buffer starts big enough for it.
    /// </summary>
    private static int lastSkeletonBytes;

    private SongCapture(byte[] skeleton, int skeletonLength, List<(int End, Array Values)> deferred)
    {
        this.skeleton = skeleton;
        this.skeletonLength = skeletonLength;
        this.deferred = deferred;
    }

    public int SkeletonBytes => skeletonLength;
    public int DeferredArrays => deferred.Count;

    private static JsonSerializerOptions CaptureOptions =>
        captureOptions ??= ((Func<JsonSerializerOptions>)(() =>
        {
            var options = new JsonSerializerOptions(SongSerializer.Options);
            options.Converters.Add(new Deferring<byte>());
            options.Converters.Add(new Deferring<short>());
            options.Converters.Add(new Deferring<float>());
            options.MakeReadOnly();
            // If two threads build the options at once, both end up using the one that was stored
            // first.
            return Interlocked.CompareExchange(ref captureOptions, options, null) ?? options;
        }))();

    internal static SongCapture Take(Song song, bool remember = true)
    {
        // The buffer starts at 5/4 of the last skeleton, with a floor of 64 KiB. A 200000-byte
        // skeleton gives a 250000-byte buffer.
        var memory = new ArrayBufferWriter<byte>(Math.Max(64 * 1024,
            Volatile.Read(ref lastSkeletonBytes) / 4 * 5));
        var deferred = new List<(int, Array)>();
        // Cleared in finally so a throw does not leave later serializations on this thread
        // deferring.
        collecting = deferred;
        try
        {
            // Disposing the writer flushes it before WrittenCount is read.
            using var writer = new Utf8JsonWriter(memory, default);
            collectingWriter = writer;
            JsonSerializer.Serialize(writer, song, CaptureOptions);
        }
        finally
        {
            collecting = null;
            collectingWriter = null;
        }
        // Warm-up passes false so its small song does not shrink the size hint.
        if (remember) Volatile.Write(ref lastSkeletonBytes, memory.WrittenCount);
        // The skeleton keeps the buffer's own array rather than a copy of it.
        MemoryMarshal.TryGetArray(memory.WrittenMemory, out var segment);
        return new SongCapture(segment.Array, memory.WrittenCount, deferred);
    }

    /// <summary>
    /// Serializes a default song once, so the first real save does not pay for the reflection and the
    /// options graph.
    /// </summary>
    public static void WarmUp() => Take(new Song(), remember: false).ToArray();

    /// <summary>
    /// The same bytes <see cref="ToArray"/> returns, written straight to a stream instead of through a
    /// staging array.
    /// </summary>
    public void WriteTo(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var from = 0;
        using var writer = new Utf8JsonWriter(stream, default);
        foreach (var (deferredEnd, values) in deferred)
        {
            // The array's JSON takes the place of the null written for it.
            var start = deferredEnd - PlaceholderLength;
            // Copies the skeleton up to, but not including, the null.
            stream.Write(skeleton, from, start - from);
            // Reset sets the writer to write a fresh root value for each array.
            writer.Reset(stream);
            // Uses plain SongSerializer.Options, so the array is written whole.
            JsonSerializer.Serialize(writer, values, values.GetType(), SongSerializer.Options);
            // Flushed before the next direct stream write so the bytes stay in order.
            writer.Flush();
            from = deferredEnd;
        }
        stream.Write(skeleton, from, skeletonLength - from);
    }

    public byte[] ToArray()
    {
        // Estimates of each array's JSON: base64 adds a third, a short runs about six bytes, a float twelve.
        long estimatedLength = skeletonLength;
        foreach (var (_, values) in deferred)
        {
            // A 3000-byte array estimates at 4002: 4000 of base64 plus two quotes.
            estimatedLength += values switch
            {
                byte[] b => ((b.Length + 2) / 3) * 4L + 2,
                short[] s => s.Length * 6L,
                _ => values.Length * 12L
            };
        }
        // The capacity is capped so the cast to int cannot overflow. The stream grows past the
        // estimate if it must.
        using var output = new MemoryStream((int)Math.Min(estimatedLength, int.MaxValue / 2));
        WriteTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// While a capture is collecting on its own writer, writes a large array as a null and records where
    /// that null ends; otherwise writes the array as it is.
    /// </summary>
    private sealed class Deferring<T> : JsonConverter<T[]> where T : struct
    {
        public override T[] Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            throw new NotSupportedException("A capture is only ever written.");

        public override void Write(Utf8JsonWriter writer, T[] value, JsonSerializerOptions options)
        {
            var into = collecting;
            // Counted as a long so very large arrays cannot overflow. A float[1024] is 4096 bytes
            // and is deferred, while a byte[4095] stays in place.
            var elementBytes = (long)value.Length * Unsafe.SizeOf<T>();
            if (into is not null && writer == collectingWriter && elementBytes >= DeferThresholdBytes)
            {
                writer.WriteNullValue();
                // Committed plus pending bytes is the offset just after the null, counted from the
                // start of the capture buffer.
                into.Add(((int)(writer.BytesCommitted + writer.BytesPending), value));
                return;
            }

            switch (value)
            {
                case byte[] b: writer.WriteBase64StringValue(b); break;
                case short[] s:
                    writer.WriteStartArray();
                    foreach (var v in s) writer.WriteNumberValue(v);
                    writer.WriteEndArray();
                    break;
                case float[] f:
                    writer.WriteStartArray();
                    foreach (var v in f) writer.WriteNumberValue(v);
                    writer.WriteEndArray();
                    break;
            }
        }
    }
}
