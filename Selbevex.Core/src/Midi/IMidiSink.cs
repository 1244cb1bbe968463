namespace Selbevex.Core.Midi;

/// <summary>
/// Realtime consumer of decoded MIDI.
/// </summary>
public interface IMidiSink
{
    /// <summary>
    /// Pitch is a float, so a note need not be a whole number.
    /// </summary>
    void NoteOn(float pitch, float velocity);
    void NoteOff(float pitch);
    void Bend(float semitones);
    void Control(int channel, int controller, int value);
}
