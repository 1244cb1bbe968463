using System.Buffers.Binary;
using System.Text;

namespace Selbevex.Audio;

/// <summary>A SoundFont 2 file: the RIFF <c>sfbk</c> form, its chunks (INFO, sample data, presets) read by id.</summary>
public sealed class SoundFontFile
{
    private readonly Dictionary<string, byte[]> _chunks;

    private SoundFontFile(Dictionary<string, byte[]> chunks) => _chunks = chunks;

    /// <summary>Reads a SoundFont; anything not a RIFF <c>sfbk</c> form is refused.</summary>
    public static SoundFontFile Parse(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "sfbk")
            throw new InvalidDataException("Not a SoundFont 2 file.");
        var chunks = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        Walk(data, 12, (int)Math.Min(data.Length, 8L + BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4))), chunks);
        return new SoundFontFile(chunks);
    }

    /// <summary>The chunks from <paramref name="at"/> to <paramref name="end"/>, a LIST's contents walked in place.</summary>
    private static void Walk(byte[] data, int at, int end, Dictionary<string, byte[]> chunks)
    {
        while (at + 8 <= end)
        {
            var id = Encoding.ASCII.GetString(data, at, 4);
            long size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at + 4));
            if (at + 8 + size > end) throw new InvalidDataException("A SoundFont chunk runs past its file.");
            if (id == "LIST") Walk(data, at + 12, at + 8 + (int)size, chunks);
            else chunks.TryAdd(id, data.AsSpan(at + 8, (int)size).ToArray());
            at += 8 + (int)size + (int)(size & 1);
        }
    }
}
