namespace Selbevex.Core.Midi;

/// <summary>
/// Parses the CoreMIDI `MIDIPacketList` header and variable-length packet boundaries, optionally with the 4-byte packet alignment
/// `MIDIPacketNext` applies on arm64. Endpoint identity and device names belong to the CoreMIDI backend that needs real macOS types.
/// </summary>
public static class CoreMidiPacketList
{
    /// <summary>The UInt32 packet count before the first packet.</summary>
    public const int ListHeader = 4;
    /// <summary>MIDITimeStamp UInt64 + UInt16 length before the data.</summary>
    public const int PacketHeader = 10;

    /// <summary>Fills (clears first) (timestamp, byteOffset, byteLength) triples inside <paramref name="list"/>. Malformed/truncated input yields the packets seen before the damage.</summary>
    public static void Parse(ReadOnlySpan<byte> list, bool armAligned, List<(ulong Timestamp, int ByteOffset, int ByteLength)> packets)
    {
        ArgumentNullException.ThrowIfNull(packets);
        packets.Clear();
        // A list too short for its count gives no packets.
        if (list.Length < ListHeader) return;
        var count = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(list);
        long position = ListHeader;
        // The count comes from the data itself; the bounds checks below end the loop at the first
        // packet that does not fit.
        for (uint i = 0; i < count; i++)
        {
            // Position is a long, so adding 16-bit lengths never overflows before these
            // comparisons.
            if (position + PacketHeader > list.Length) return;
            var timestamp = System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(list[(int)position..]);
            var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(list[((int)position + 8)..]);
            var data = position + PacketHeader;
            if (data + length > list.Length) return;
            packets.Add((timestamp, (int)data, length));
            position = data + length;
            // Rounds up to a multiple of 4, so 17 becomes 20 and 20 stays 20.
            if (armAligned) position = (position + 3) & ~3L;
        }
    }

    /// <summary>An upper bound on a list's byte length for the given packet count, capped at <see cref="int.MaxValue"/>. Allocates nothing.</summary>
    public static int MaxLength(uint count) => (int)Math.Min(ListHeader + count * (PacketHeader + 65538L), int.MaxValue);
}
