namespace Selbevex.Core.Midi;

/// <summary>Turns decoded MIDI messages into calls on an <see cref="IMidiSink"/>,
/// tracking the sustain pedal.</summary>
/// <remarks>
/// This is the whole of what melodic live playing has to decide beyond
/// decoding: which notes are sounding, and when the pedal turns a release
/// into "hold until the pedal comes up". It lives in Core - no platform code
/// - so it can be tested without a keyboard plugged in.
///
/// Sustain is CC 64; 64-127 is down. A note released while the pedal is down
/// is held; the sink is only told 'off' once the pedal rises with the key
/// already up. A note released while the pedal is up goes off at once.
/// Pitch bend is reported in signed semitones, scaled by
/// <see cref="BendRange"/>.
/// </remarks>
/// <param name="sink">Where results go.</param>
public sealed class MidiRouter(IMidiSink sink)
{
    /// <summary>CC 64 is the sustain pedal.</summary>
    public const int SustainController = 64;

    /// <summary>Mod wheel (CC 1): the universal modulation controller.</summary>
    public const int ModWheelController = 1;

    /// <summary>Default full bend range in semitones.</summary>
    public const float DefaultBendRange = 2f;

    private readonly IMidiSink sink = sink ?? throw new ArgumentNullException(nameof(sink));
    private bool pedal;

    /// <summary>Keys currently held by fingers.</summary>
    private readonly HashSet<int> keysDown = [];

    /// <summary>Keys released but still sounding because the pedal is down.
    /// </summary>
    private readonly HashSet<int> sustained = [];

    /// <summary>Full bend range in semitones: max wheel travel reports this
    /// much on <see cref="IMidiSink.Bend"/>. Set it to what the synth is
    /// configured for.</summary>
    public float BendRange { get; set; } = DefaultBendRange;

    /// <summary>Whether the sustain pedal is currently depressed.</summary>
    public bool PedalDown => pedal;

    /// <summary>Notes that would still be sounding: key-holds plus
    /// pedal-sustains.</summary>
    public int SoundingCount => keysDown.Count + sustained.Count(note => !keysDown.Contains(note));

    /// <summary>Routes one message. Channel is passed through on control
    /// changes; note messages ignore it.
    /// </summary>
    public void Handle(MidiMessage message)
    {
        switch (message.Kind)
        {
            case MidiMessageKind.NoteOn:
                keysDown.Add(message.Note);
                // A sustained note struck again is a held key once more, so it leaves the
                // sustained set. Its later release then follows the pedal as usual.
                sustained.Remove(message.Note);
                sink.NoteOn(message.Note, message.Velocity);
                break;

            case MidiMessageKind.NoteOff:
                // A release for a key not tracked as down sends nothing. That covers a repeated
                // release, or a key pressed before AllOff.
                if (!keysDown.Remove(message.Note)) break;
                if (pedal) sustained.Add(message.Note);
                else sink.NoteOff(message.Note);
                break;

            case MidiMessageKind.ControlChange:
                if (message.Controller == SustainController)
                    SetPedal(message.Value >= SustainController);
                else
                    sink.Control(message.Channel, message.Controller, message.Value);
                break;

            // Example with the default range of 2: the maximum wheel value gives 8191/8192 × 2 ≈
            // 1.9998 semitones, and the minimum gives exactly -2.
            case MidiMessageKind.PitchBend:
                // -1..1 * range = signed semitones.
                sink.Bend(message.BendNormalized * BendRange);
                break;

            // Aftertouch and program changes are not meaningful to a melodic
            // module - ignored rather than forwarded.
        }
    }

    private void SetPedal(bool down)
    {
        // Pedals that send a stream of values only act on crossing the threshold. Repeated downs
        // or repeated ups change nothing.
        if (down == pedal) return;
        pedal = down;
        if (down) return; // pedal down changes nothing audible - already held

        // Pedal up: anything held only by the pedal now releases for real.
        foreach (int note in sustained)
            if (!keysDown.Contains(note)) sink.NoteOff(note);
        // Cleared after the loop, since a HashSet cannot change while it is being enumerated.
        sustained.Clear();
    }

    /// <summary>Releases everything - for when the device disconnects or the
    /// module shuts - so nothing is left sounding with no way to stop
    /// it.</summary>
    public void AllOff()
    {
        // Union yields each note once, so a note that is both held and sustained gets a single
        // NoteOff.
        foreach (int note in keysDown.Union(sustained)) sink.NoteOff(note);
        keysDown.Clear();
        sustained.Clear();
        // Reset so the next release goes off at once until a new pedal-down arrives.
        pedal = false;

        // Leave the bend centred: a pitch left hanging on the next note
        // would be a hard thing to explain from a panel.
        sink.Bend(0f);
    }
}
