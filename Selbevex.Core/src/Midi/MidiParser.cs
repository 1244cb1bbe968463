namespace Selbevex.Core.Midi;

/// <summary>Turns a raw MIDI byte stream into <see cref="MidiMessage"/>s.
/// </summary>
/// <remarks>
/// MIDI is stateful: a data byte means nothing without the status byte before
/// it, and running status lets one status byte cover many messages. The
/// parser holds that state - feed it bytes as they arrive, including one at a
/// time.
///
/// This parser discards SysEx rather than trying to cope with it.
/// The system common and realtime bytes are dropped too - tune requests,
/// song select and the like mean nothing here, and a realtime byte arriving
/// mid-message must not be read as data.
/// </remarks>
public sealed class MidiParser
{
    // Running-status state: the current status byte, how many data bytes the
    // message takes, what's arrived so far, and the first data byte once it
    // has.
    private int status;      // current status byte - 0 if none yet
    private int expected;    // data bytes the message needs
    private int count;       // data bytes received so far
    private int data1;       // first data byte, once received

    private bool inSysex;    // discarding a System Exclusive message
    private int skipping;    // unwanted system-common data bytes left to eat

    /// <summary>Feeds one byte, adding any message it completes to
    /// <paramref name="output"/>.</summary>
    public void Feed(byte value, List<MidiMessage> output)
    {
        ArgumentNullException.ThrowIfNull(output);

        // Realtime bytes (clock, start, stop, active sensing) can arrive any
        // time and change nothing else about the stream - drop them and carry
        // on, whatever state we're in.
        if (value >= 0xF8) return;

        if (value >= 0x80)
        {
            // A status byte: any status aborts what was in progress, including
            // a half-finished SysEx.
            inSysex = false;
            // Without this, data bytes after a new channel status would still be eaten for an
            // interrupted system-common message.
            skipping = 0;
            // Partial data from an interrupted message is dropped, and the new status counts from
            // zero.
            count = 0;

            if (value >= 0xF0)
            {
                // System messages share this byte range but not the channel
                // structure: SysEx is bracketed, the rest are one or a few
                // bytes long and carry nothing this device uses. They also
                // cancel running status, per the spec.
                status = 0;
                switch (value)
                {
                    case 0xF0:
                        inSysex = true;
                        break;
                    case 0xF1:  // MIDI time code quarter frame
                    case 0xF3:  // song select
                        skipping = 1;
                        break;
                    case 0xF2:  // song position pointer
                        skipping = 2;
                        break;
                    // 0xF6 tune request takes no data bytes at all.
                }
                return;
            }

            status = value;
            int high = value & 0xF0;
            // Program change and channel pressure take one data byte; the rest
            // take two.
            expected = (high == 0xC0 || high == 0xD0) ? 1 : 2;
            return;
        }

        // A data byte. Dropped while inside SysEx, and while discarding a
        // system-common message's bytes.
        if (inSysex) return;
        // Song position pointer eats two bytes here, and song select and quarter frame eat one.
        // Running status was already cleared for all of them.
        if (skipping > 0) { skipping--; return; }
        if (status == 0) return; // stray data byte with nothing to belong to

        if (count == 0)
        {
            // Only the first data byte is kept. The second is the byte that completes the message,
            // and it goes straight to Decode.
            data1 = value;
        }
        count++;

        if (count < expected) return;

        // Message complete. Note-on with zero velocity is note-off in
        // disguise - normalise it here so everything downstream sees one
        // form.
        count = 0; // running status: the next message reuses `status`
        // A one-byte message completes on its first data byte, so value is data1 there and 0 is
        // passed instead. Example: 0xC2 then 5 gives a program change on channel 2 (shown as ch3),
        // with Data1 5 and Data2 0.
        output.Add(Decode(status, data1, expected == 1 ? 0 : value));
    }

    /// <summary>Feeds a run of bytes, appending every message they complete.
    /// </summary>
    public void Feed(ReadOnlySpan<byte> bytes, List<MidiMessage> output)
    {
        foreach (byte b in bytes) Feed(b, output);
    }

    private static MidiMessage Decode(int statusByte, int d1, int d2)
    {
        int channel = statusByte & 0x0F;
        // Both callers only pass statuses 0x80-0xEF, so the fallback arm is reached only by 0xE0,
        // pitch bend.
        MidiMessageKind kind = (statusByte & 0xF0) switch
        {
            0x80 => MidiMessageKind.NoteOff,
            0x90 => d2 == 0 ? MidiMessageKind.NoteOff : MidiMessageKind.NoteOn,
            0xA0 => MidiMessageKind.PolyPressure,
            0xB0 => MidiMessageKind.ControlChange,
            0xC0 => MidiMessageKind.ProgramChange,
            0xD0 => MidiMessageKind.ChannelPressure,
            _ => MidiMessageKind.PitchBend
        };

        // The packed path can carry a nonzero third byte for one-byte messages. Zeroing it makes
        // both paths give the same message.
        if (kind is MidiMessageKind.ProgramChange or MidiMessageKind.ChannelPressure)
            d2 = 0;

        return new MidiMessage(kind, channel, d1, d2);
    }

    /// <summary>Decodes one raw Windows MIDI input word:
    /// <c>status | data1 &lt;&lt; 8 | data2 &lt;&lt; 16</c>, the status byte
    /// keeping its channel nibble.</summary>
    /// <returns>False for words that aren't channel messages - system
    /// realtime or common words can reach this path too.</returns>
    public static bool TryDecodePacked(int packed, out MidiMessage message)
    {
        int statusByte = packed & 0xFF;
        if (statusByte is < 0x80 or >= 0xF0)
        {
            message = default;
            return false;
        }
        // Masking keeps each data byte in 0-127. For pitch bend, data1 is the low 7 bits: bytes
        // 0x00 and 0x40 give Bend 0, the centre.
        message = Decode(statusByte, (packed >> 8) & 0x7F, (packed >> 16) & 0x7F);
        return true;
    }
}
