/*
 * Follows MIDI input from operating-system bytes to instrument calls. ALSA sequencer events become
 * raw MIDI bytes, and CoreMIDI packet lists are split into timestamped byte ranges. MidiParser
 * turns bytes into messages, keeping its state between feeds. MidiRouter turns messages into sink
 * calls, holding notes under the sustain pedal and scaling bends to semitones. The second test
 * checks parser edge cases, pedal and retrigger handling, learn-map binding and serialization, and
 * device naming and id rules.
 */
using System.Buffers.Binary;
using Selbevex.Core.Midi;

namespace Selbevex.Tests.Core;

public class MidiInputTests
{
    private sealed class Sink : IMidiSink
    {
        /// <summary>
        /// Records each sink call as text, so the router's output can be compared as a list.
        /// </summary>
        public readonly List<string> Calls = [];
        public void NoteOn(float pitch, float velocity) => Calls.Add($"on {pitch} {velocity:0.##}");
        public void NoteOff(float pitch) => Calls.Add($"off {pitch}");
        public void Bend(float semitones) => Calls.Add($"bend {semitones:0.##}");
        public void Control(int channel, int controller, int value) => Calls.Add($"cc {channel} {controller} {value}");
    }

    /// <summary>
    /// Lays out a sequencer event. The type goes at offset 0 and the source client and port at 12
    /// and 13. Channel, note and velocity go at 16 to 18, then param at 20 and value at 24, both
    /// little-endian.
    /// </summary>
    private static byte[] AlsaEvent(byte type, int channel = 0, int data1 = 0, int data2 = 0, uint param = 0, int value = 0, int client = 20, int port = 0)
    {
        var ev = new byte[AlsaSeqEvents.EventSize];
        ev[0] = type;
        (ev[12], ev[13]) = ((byte)client, (byte)port);
        (ev[16], ev[17], ev[18]) = ((byte)channel, (byte)data1, (byte)data2);
        BinaryPrimitives.WriteUInt32LittleEndian(ev.AsSpan(20), param);
        BinaryPrimitives.WriteInt32LittleEndian(ev.AsSpan(24), value);
        return ev;
    }

    [Fact]
    public void Midi_input_from_os_bytes_is_parsed_routed_and_mapped()
    {
        // ALSA sequencer events become raw MIDI, CoreMIDI packet lists are split, and the parser reads both.
        var raw = new List<byte>();
        // Six bytes hold the largest translation, a 14-bit controller sent as two control changes.
        Span<byte> buffer = stackalloc byte[6];
        foreach (var ev in new[] { AlsaEvent(AlsaSeqEvents.NoteOn, 1, 60, 100), AlsaEvent(AlsaSeqEvents.Controller, 1, param: 64, value: 127), AlsaEvent(AlsaSeqEvents.NoteOff, 1, 60, 0),
                     AlsaEvent(AlsaSeqEvents.PitchBend, 1, value: 8191), AlsaEvent(AlsaSeqEvents.Clock), AlsaEvent(AlsaSeqEvents.PortStart) })
        {
            int n = AlsaSeqEvents.ToMidiBytes(ev, buffer);
            raw.AddRange(buffer[..n].ToArray());
        }
        // Channel 1 sets the low nibble of each status byte. The signed bend 8191 plus 8192 gives
        // 16383, sent as low 127 and high 127. The clock becomes 0xF8, and the port announcement
        // adds no bytes.
        Assert.Equal([0x91, 60, 100, 0xB1, 64, 127, 0x81, 60, 0, 0xE1, 127, 127, 0xF8], raw);
        Assert.Equal(6, AlsaSeqEvents.ToMidiBytes(AlsaEvent(AlsaSeqEvents.Control14, 2, param: 7, value: 1000), buffer));
        // Value 1000 splits into 1000 >> 7 = 7 on controller 7 and 1000 & 127 = 104 on controller
        // 7 + 32 = 39.
        Assert.Equal([0xB2, 7, 7, 0xB2, 39, 104], buffer.ToArray());
        Assert.True(AlsaSeqEvents.IsAnnouncement(AlsaSeqEvents.Type(AlsaEvent(AlsaSeqEvents.PortStart))));
        // The source is the client and port written at offsets 12 and 13, here the defaults 20 and
        // 0.
        Assert.Equal((20, 0), AlsaSeqEvents.Source(AlsaEvent(AlsaSeqEvents.NoteOn)));

        var packetList = new List<byte>();
        packetList.AddRange(BitConverter.GetBytes(2u));
        // Each packet is an 8-byte timestamp, a 2-byte length and the data, padded with 0xEE to a
        // 4-byte boundary when aligned.
        void Packet(ulong time, byte[] data, bool align)
        {
            packetList.AddRange(BitConverter.GetBytes(time));
            packetList.AddRange(BitConverter.GetBytes((ushort)data.Length));
            packetList.AddRange(data);
            while (align && packetList.Count % 4 != 0) packetList.Add(0xEE);
        }
        Packet(7, raw.Take(7).ToArray(), align: true);
        Packet(9, raw.Skip(7).ToArray(), align: true);
        var packets = new List<(ulong Timestamp, int ByteOffset, int ByteLength)>();
        CoreMidiPacketList.Parse(packetList.ToArray(), armAligned: true, packets);
        // The first data starts after the 4-byte count, timestamp and length, at 4 + 8 + 2 = 14,
        // and ends at 21. Padding goes to 24, so the second data starts at 24 + 8 + 2 = 34.
        Assert.Equal([(7ul, 14, 7), (9ul, 34, 6)], packets);
        CoreMidiPacketList.Parse(packetList.ToArray()[..^1], armAligned: true, packets);
        // One byte short, the second packet overruns the buffer and is dropped. A single result
        // also shows that Parse clears the list before filling it.
        Assert.Single(packets);

        var parser = new MidiParser();
        var messages = new List<MidiMessage>();
        foreach (var (_, offset, length) in new[] { (0ul, 14, 7), (9ul, 34, 6) })
            foreach (var b in packetList.Skip(offset).Take(length)) parser.Feed(b, messages);
        // The note-off status ends the first packet and its data opens the second, yet it parses,
        // because the parser keeps its state between feeds. The clock yields no message.
        Assert.Equal([MidiMessageKind.NoteOn, MidiMessageKind.ControlChange, MidiMessageKind.NoteOff, MidiMessageKind.PitchBend], messages.Select(m => m.Kind));
        // The parsed bend is centred, so 16383 comes back as 8191.
        Assert.Equal((1, 8191), (messages[3].Channel, messages[3].Bend));

        // The router holds the released note under the pedal and reports bends in semitones.
        var sink = new Sink();
        var router = new MidiRouter(sink) { BendRange = 12 };
        foreach (var message in messages) router.Handle(message);
        // Velocity 100 / 127 shows as 0.79, and the near-full bend shows as 12 semitones at a
        // range of 12. The note-off stays held because the pedal, CC 64 at 127, is down, and the
        // pedal CC is not forwarded.
        Assert.Equal(["on 60 0.79", "bend 12"], sink.Calls);
        Assert.Equal(1, router.SoundingCount);
        router.Handle(new MidiMessage(MidiMessageKind.ControlChange, 1, 64, 0));
        router.Handle(new MidiMessage(MidiMessageKind.ControlChange, 3, 74, 90));
        // Releasing the pedal sends the held note-off. Other controllers pass through to Control.
        Assert.Equal(["on 60 0.79", "bend 12", "off 60", "cc 3 74 90"], sink.Calls);

        // A learned knob maps its CC to the parameter.
        var map = new MidiLearnMap();
        var cutoff = new MidiMapping(74, MidiMapping.AnyChannel, Guid.NewGuid(), "cutoff", 20, 20000, false, "Cut|off");
        map.Bind(cutoff);
        var mapped = map.Matching(3, 74).Single();
        // There are 4 messages, so the value is 160. That is above the 7-bit top of 127 and yields
        // the maximum, 20000.
        Assert.Equal(20000f, mapped.ValueFor(messages.Count * 40));
        var back = MidiLearnMap.Parse(map.Serialize());
        // The label's '|' comes back as '/' because '|' separates the serialized fields.
        Assert.Equal(cutoff with { Label = "Cut/off" }, back.Mappings.Single());
    }

    [Fact]
    public void Midi_parser_router_map_and_names_keep_their_rules()
    {
        var parser = new MidiParser();
        var messages = new List<MidiMessage>();
        // Running status, a realtime byte mid-message, SysEx, song position, a zero-velocity note-on, a program change.
        parser.Feed([0x90, 60, 0xF8, 100, 62, 0, 0xF0, 1, 2, 3, 0xF7, 70, 0xF2, 1, 2, 0xC2, 5, 0x91, 64], messages);
        Assert.Equal([new MidiMessage(MidiMessageKind.NoteOn, 0, 60, 100), new MidiMessage(MidiMessageKind.NoteOff, 0, 62, 0), new MidiMessage(MidiMessageKind.ProgramChange, 2, 5, 0)], messages);
        // 0x40 << 16 is already set in 0x7F3CB3, so the packed word reads status 0xB3 (a control
        // change on channel 3), data 0x3C = 60 and 0x7F = 127.
        Assert.True(MidiParser.TryDecodePacked(0x7F3CB3 | 0x40 << 16, out var packed));
        Assert.Equal((MidiMessageKind.ControlChange, 3, 60, 127), (packed.Kind, packed.Channel, packed.Data1, packed.Data2));
        // A realtime byte alone does not decode into a message.
        Assert.False(MidiParser.TryDecodePacked(0xF8, out _));

        var sink = new Sink();
        var router = new MidiRouter(sink);
        router.Handle(new MidiMessage(MidiMessageKind.ControlChange, 0, 64, 100));
        router.Handle(new MidiMessage(MidiMessageKind.NoteOn, 0, 60, 127));
        router.Handle(new MidiMessage(MidiMessageKind.NoteOff, 0, 60, 0));
        router.Handle(new MidiMessage(MidiMessageKind.NoteOn, 0, 60, 127));
        router.Handle(new MidiMessage(MidiMessageKind.NoteOff, 0, 61, 0));
        router.Handle(new MidiMessage(MidiMessageKind.PitchBend, 0, 0, 0));
        router.AllOff();
        // Under the pedal the first note-off is held, and the second note-on retriggers 60 without
        // an off. The off for 61, which is not sounding, is ignored. Raw bend 0 is the bottom of
        // the default ±2 range. AllOff releases 60, recentres the bend and lifts the pedal.
        Assert.Equal(["on 60 1", "on 60 1", "bend -2", "off 60", "bend 0"], sink.Calls);
        Assert.False(router.PedalDown);

        var map = new MidiLearnMap();
        var id = Guid.NewGuid();
        map.Bind(new MidiMapping(1, 0, id, "a", 0, 1, false, ""));
        map.Bind(new MidiMapping(1, MidiMapping.AnyChannel, id, "b", 0, 1, false, ""));
        map.Bind(new MidiMapping(2, 0, id, "a", 10, 0, true, ""));
        // Only b and the later binding of a remain, in binding order.
        Assert.Equal(["b", "a"], map.Mappings.Select(m => m.ParamId));
        Assert.Equal(5f, map.For(id, "a").ValueFor(64));
        Assert.True(map.Forget(id, "b"));
        Assert.False(map.Forget(id, "b"));
        // The "junk" line and the line with channel "x" are skipped, and the CRLF line parses.
        Assert.Single(MidiLearnMap.Parse("junk\n1|x|" + id + "|p|0|1|0|\n2|0|" + id + "|p|0|1|1|ok\r\n").Mappings);

        // Names are trimmed, and a repeat gets " #2". One that then collides with an existing "A
        // #2" becomes "A #2 #2". A blank name becomes "MIDI input" plus its 1-based position, and
        // case counts.
        Assert.Equal(["A", "A #2", "A #2 #2", "MIDI input 4", "a"], MidiDeviceNames.MakeUnique(["A", " A ", "A #2", " ", "a"]));
        var seen = new Dictionary<string, int>();
        // A port name that already starts with the client name is kept. Otherwise the name is
        // "client: port", deduplicated through the shared dictionary. Two empty names give "MIDI
        // input".
        Assert.Equal(["Keys MIDI 1", "Synth: Out", "Synth: Out #2", "Synth: Out #2 #2", "MIDI input"],
            new[] { ("Keys", "Keys MIDI 1"), ("Synth", "Out"), ("Synth", "Out"), ("Synth", "Out #2"), ("", "") }.Select(n => AlsaSeqEvents.DeviceName(n.Item1, n.Item2, seen)));
        Assert.True(AlsaSeqEvents.IsInputPort(20, AlsaSeqEvents.CapRead | AlsaSeqEvents.CapSubsRead, [128]));
        Assert.False(AlsaSeqEvents.IsInputPort(128, AlsaSeqEvents.CapRead | AlsaSeqEvents.CapSubsRead, [128]));
        // An input port needs both read capabilities and a client outside the given list.
        Assert.False(AlsaSeqEvents.IsInputPort(20, AlsaSeqEvents.CapRead, [128]));
        Assert.True(AlsaSeqEvents.TryParseDeviceId(AlsaSeqEvents.DeviceId(20, 1, "Synth: Out"), out var client, out var port) && (client, port) == (20, 1));
        Assert.False(AlsaSeqEvents.TryParseDeviceId("alsa:-1:0:x", out _, out _));
    }
}
