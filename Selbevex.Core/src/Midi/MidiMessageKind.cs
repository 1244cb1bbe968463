namespace Selbevex.Core.Midi;

/// <summary>
/// Everything one MIDI input channel recognises: note-off, note-on,
/// polyphonic pressure, control change, program change, channel pressure
/// and pitch bend.
/// </summary>
public enum MidiMessageKind
{
    /// <summary>
    /// Each value is the status byte's high nibble minus 8, so note-on 0x9 gives 1.
    /// </summary>
    NoteOff = 0,
    NoteOn = 1,
    PolyPressure = 2,
    ControlChange = 3,
    ProgramChange = 4,
    ChannelPressure = 5,
    PitchBend = 6,
}
