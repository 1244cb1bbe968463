namespace Selbevex.Core;

/// <summary>Which editor a pattern's notes are edited in.</summary>
public enum PatternEditorKind
{
    /// <summary>Pitched notes.</summary>
    PianoRoll,
    /// <summary>A picked wave.</summary>
    WavePicker,
    /// <summary>One row of hits per voice.</summary>
    DrumLanes,
    Notes = PianoRoll,
    Beat = DrumLanes,
    DrumKit = DrumLanes,
}
