namespace Selbevex.Audio.Serum;

// How faithfully one control's effect is reproduced.
public enum Fidelity
{
    // The engine's realisation is a function of the normalized value alone.
    Direct,
    // There is no direct primitive for the control, so it is approximated.
    Approximate,
}

// What a control or modulation responds to.
public enum SourceKind
{
    Unknown,            // no source tag
    None,               // empty modulation slot
    Env1, Env2, Env3,   // channel envelopes
    Lfo,
    Velocity,
    Note,               // host pitch
    ModWheel,
    Macro,              // a bank macro control
    NoteOnRandom,       // deterministic per-note value
    Aftertouch,
    PitchWheel,
    Chaos,
}
