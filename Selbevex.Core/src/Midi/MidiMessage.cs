namespace Selbevex.Core.Midi;

/// <summary>The kinds of message <see cref="MidiParser"/> turns a byte stream
/// into: what the buttons, keys and knobs send, and little beyond that.
/// </summary>
public enum MidiMessageKind
{
    /// <summary>Key released.</summary>
    NoteOff,

    /// <summary>Key pressed. Velocity zero is delivered as <see cref="NoteOff"/>.
    /// </summary>
    NoteOn,

    /// <summary>A controller - a knob, a button, the mod wheel.</summary>
    ControlChange,

    /// <summary>The whole-keyboard program change.</summary>
    ProgramChange,

    /// <summary>The pitch wheel, reported as a signed amount about centre.
    /// </summary>
    PitchBend,

    /// <summary>Aftertouch on one key.</summary>
    PolyPressure,

    /// <summary>Aftertouch on the whole keyboard.</summary>
    ChannelPressure
}

/// <summary>One complete MIDI channel message.</summary>
/// <param name="Kind">What was sent.</param>
/// <param name="Channel">MIDI channel 0-15, as sent.</param>
/// <param name="Data1">Note number, controller number or program number.
/// </param>
/// <param name="Data2">Velocity, controller value, or - for pitch bend - the
/// high half of a 14-bit value.</param>
public readonly record struct MidiMessage(
    MidiMessageKind Kind,
    int Channel,
    int Data1,
    int Data2)
{
    /// <summary>The note for note messages.</summary>
    public int Note => Data1;

    /// <summary>Velocity as 0-1, for note messages.</summary>
    public float Velocity => Data2 / 127f;

    /// <summary>The controller number for control changes.</summary>
    public int Controller => Data1;

    /// <summary>The controller value for control changes.</summary>
    public int Value => Data2;

    /// <summary>Pitch bend as signed integer bend about 0 (+/- 8192).</summary>
    public int Bend => ((Data2 << 7) | Data1) - 8192;

    /// <summary>Pitch bend as -1 to 1 about centre, for control purposes.</summary>
    public float BendNormalized => Bend / 8192f;

    /// <summary>Human readable form, for device logs and the map panel.</summary>
    public override string ToString() => Kind switch
    {
        MidiMessageKind.NoteOn => $"note-on ch{Channel + 1} {Data1} vel {Data2}",
        MidiMessageKind.NoteOff => $"note-off ch{Channel + 1} {Data1}",
        MidiMessageKind.ControlChange => $"cc{Data1} ch{Channel + 1} = {Data2}",
        MidiMessageKind.PitchBend => $"bend ch{Channel + 1} {Bend}",
        _ => $"{Kind} ch{Channel + 1} {Data1} {Data2}"
    };
}
