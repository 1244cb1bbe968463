namespace Selbevex.Core.Midi;

/// <summary>
/// ALSA sequencer input: reads the fixed event layout, converts musical events into raw MIDI bytes for the shared dispatcher, recognizes
/// system announcements, filters input ports, and builds and parses saved device identities of the form <c>alsa:{client}:{port}:{name}</c>.
/// </summary>
public static class AlsaSeqEvents
{
    /// <summary>The fixed byte size of an ALSA sequencer event, including timestamp and both client/port addresses.</summary>
    public const int EventSize = 28;
    /// <summary>Note event types.</summary>
    public const byte Note = 5, NoteOn = 6, NoteOff = 7, KeyPressure = 8;
    /// <summary>Controller and channel event types.</summary>
    public const byte Controller = 10, ProgramChange = 11, ChannelPressure = 12, PitchBend = 13;
    public const byte Control14 = 14, NonRegisteredParam = 15, RegisteredParam = 16;
    public const byte SongPosition = 20, SongSelect = 21, QuarterFrame = 22, Start = 30, Continue = 31, Stop = 32;
    public const byte Clock = 36, TuneRequest = 40, Reset = 41, Sensing = 42;
    /// <summary>System announcements about clients and ports.</summary>
    public const byte ClientStart = 60, ClientExit = 61, ClientChange = 62, PortStart = 63, PortExit = 64, PortChange = 65;
    public const byte Sysex = 130;

    /// <summary>Port capability bits.</summary>
    public const uint CapRead = (uint)(1u << 0), CapWrite = (uint)(1u << 1);
    public const uint CapSubsRead = (uint)(1u << 5), CapSubsWrite = (uint)(1u << 6), CapNoExport = (uint)(1u << 7);
    /// <summary>Port type bits.</summary>
    public const uint TypeMidiGeneric = (uint)(1u << 1), TypeApplication = (uint)(1u << 20);
    public const int SystemClient = 0, AnnouncePort = 1, OpenInput = 2, OpenDuplex = 3;

    /// <summary>ALSA's event discriminant.</summary>
    public static byte Type(ReadOnlySpan<byte> ev) => ev[0];
    /// <summary>Client and port that sent the event.</summary>
    public static (int Client, int Port) Source(ReadOnlySpan<byte> ev) => (ev[12], ev[13]);
    /// <summary>True for ClientStart..PortChange.</summary>
    public static bool IsAnnouncement(byte type) => type is >= ClientStart and <= PortChange;
    /// <summary>The subject address in ClientStart..PortChange.</summary>
    public static (int Client, int Port) AnnouncedAddress(ReadOnlySpan<byte> ev) => (ev[16], ev[17]);

    /// <summary>
    /// Converts a musical event to the raw bytes <see cref="MidiDispatcher"/> timestamps and returns their count, 0 for events with no MIDI
    /// form. Pitch bend arrives as a signed value from -8192 to +8191; a 14-bit controller below 32 becomes its MSB and LSB messages.
    /// </summary>
    public static int ToMidiBytes(ReadOnlySpan<byte> ev, Span<byte> bytes)
    {
        // Six bytes are required up front because a 14-bit controller writes two three-byte
        // messages.
        if (ev.Length < EventSize || bytes.Length < 6) return 0;
        // Masking keeps the channel in the status nibble and the data bytes in 7 bits.
        int channel = ev[16] & 15, data1 = ev[17] & 127, data2 = ev[18] & 127;
        // The param sits at byte 20 and the value at byte 24, both read little-endian.
        uint param = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(ev.Slice(20, 4));
        int value = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(ev.Slice(24, 4));
        switch (ev[0])
        {
            case NoteOn: return Three(bytes, 0x90 | channel, data1, data2);
            case NoteOff: return Three(bytes, 0x80 | channel, data1, data2);
            case KeyPressure: return Three(bytes, 0xA0 | channel, data1, data2);
            case Controller: return Three(bytes, 0xB0 | channel, (int)param & 127, Math.Clamp(value, 0, 127));
            case ProgramChange: return Two(bytes, 0xC0 | channel, value & 127);
            case ChannelPressure: return Two(bytes, 0xD0 | channel, Math.Clamp(value, 0, 127));
            case PitchBend:
                // The offset maps -8192 to 0, 0 to 8192 (LSB 0, MSB 64) and +8191 to 16383.
                int bend = Math.Clamp(value + 8192, 0, 16383);
                return Three(bytes, 0xE0 | channel, bend & 127, bend >> 7);
            case Control14:
                // MIDI controllers 0–31 have LSB partners at number + 32. For param 7 and value
                // 1000: controller 7 gets 7 and controller 39 gets 104.
                if (param < 32)
                {
                    int v = Math.Clamp(value, 0, 16383);
                    Three(bytes, 0xB0 | channel, (int)param, v >> 7);
                    Three(bytes[3..], 0xB0 | channel, (int)param + 32, v & 127);
                    return 6;
                }
                // Other 14-bit controllers have no LSB partner, so only the clamped 7-bit value is
                // sent.
                return Three(bytes, 0xB0 | channel, (int)param & 127, Math.Clamp(value, 0, 127));
            // The 14-bit song position goes out LSB first, then MSB.
            case SongPosition: return Three(bytes, 0xF2, value & 127, (value >> 7) & 127);
            case SongSelect: return Two(bytes, 0xF3, value & 127);
            case QuarterFrame: return Two(bytes, 0xF1, value & 127);
            case TuneRequest: return One(bytes, 0xF6);
            case Clock: return One(bytes, 0xF8);
            case Start: return One(bytes, 0xFA);
            case Continue: return One(bytes, 0xFB);
            case Stop: return One(bytes, 0xFC);
            case Sensing: return One(bytes, 0xFE);
            case Reset: return One(bytes, 0xFF);
            default: return 0; // Sysex, RPN/NRPN, announcements and the rest produce no bytes.
        }
    }

    /// <summary>
    /// A MIDI input the application may name as a device: not the system client, not one of the application's own clients, readable and
    /// subscribable for reading, and never a no-export port.
    /// </summary>
    public static bool IsInputPort(int client, uint capability, IReadOnlyCollection<int> ownClients)
    {
        ArgumentNullException.ThrowIfNull(ownClients);
        // A port needs both read bits; readable but not subscribable is not enough.
        return client != SystemClient && !Contains(ownClients, client)
            && (capability & (CapRead | CapSubsRead)) == (CapRead | CapSubsRead)
            && (capability & CapNoExport) == 0;
    }

    /// <summary>Client plus port name; repeated names get a " #n" suffix so they stay distinguishable.</summary>
    public static string DeviceName(string clientName, string portName, Dictionary<string, int> seen)
    {
        ArgumentNullException.ThrowIfNull(seen);
        var client = (clientName ?? "").Trim();
        var port = (portName ?? "").Trim();
        // Client "Keys" with port "Keys MIDI 1" yields "Keys MIDI 1", while client "Synth" with
        // port "Out" yields "Synth: Out".
        var name = port.Length == 0 ? client : client.Length == 0 || port.StartsWith(client, StringComparison.Ordinal) ? port : client + ": " + port;
        if (name.Length == 0) name = "MIDI input";
        // Counts carry across calls through seen, so a fresh scan needs a fresh dictionary. The
        // third "Synth: Out" becomes "Synth: Out #3".
        var count = seen.TryGetValue(name, out var previous) ? previous + 1 : 1;
        // A suffixed name may already stand ("Out", "Out", "Out #2"): count on past it.
        while (count > 1 && seen.ContainsKey(name + " #" + count)) count++;
        seen[name] = count;
        if (count > 1) seen.TryAdd(name + " #" + count, 1);
        return count <= 1 ? name : name + " #" + count;
    }

    /// <summary>The saved device identity <c>alsa:{client}:{port}:{name}</c>.</summary>
    public static string DeviceId(int client, int port, string name) => "alsa:" + client + ":" + port + ":" + name;

    /// <summary>True for an id of the form <c>alsa:{client}:{port}:{name}</c> whose client and port are nonnegative decimals.</summary>
    public static bool TryParseDeviceId(string? id, out int client, out int port)
    {
        client = port = -1;
        if (id is null || !id.StartsWith("alsa:", StringComparison.Ordinal)) return false;
        // Splitting into at most four parts keeps colons in the name: "alsa:20:0:Synth: Out"
        // leaves "Synth: Out" whole.
        var parts = id.Split(':', 4);
        // NumberStyles.None rejects signs and whitespace, so "-1" or " 20" fails to parse.
        return parts.Length == 4 && int.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out client)
            && int.TryParse(parts[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out port);
    }

    private static bool Contains(IReadOnlyCollection<int> values, int value)
    {
        foreach (var candidate in values) if (candidate == value) return true;
        return false;
    }

    private static int One(Span<byte> bytes, int a) { bytes[0] = (byte)a; return 1; }
    private static int Two(Span<byte> bytes, int a, int b) { bytes[0] = (byte)a; bytes[1] = (byte)b; return 2; }
    private static int Three(Span<byte> bytes, int a, int b, int c) { bytes[0] = (byte)a; bytes[1] = (byte)b; bytes[2] = (byte)c; return 3; }
}
