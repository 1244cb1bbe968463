using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>A pitch / velocity / duration event inside a Pattern. Lives
/// in *beats relative to the pattern's own start*, so a pattern can be
/// dropped onto the arrangement at any bar without rewriting its notes.</summary>
public sealed class Note
{
    /// <summary>Stable across saves — engines snapshot notes by Id to
    /// avoid retriggering identical-positioned repeats each block.
    /// Auto-generated for back-compat with v0.1 saves that don't carry one.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>MIDI pitch, 0–127. Middle C = 60.</summary>
    public float Pitch { get; set; }

    /// <summary>Beats from the parent pattern's start, stored as a real value.</summary>
    public double StartBeats { get; set; }

    /// <summary>Duration in beats. 0.25 = sixteenth note, 1.0 = quarter, etc.</summary>
    public double LengthBeats { get; set; }

    /// <summary>Linear velocity 0..1. Default 1.0 (full).</summary>
    public float Velocity { get; set; } = 1f;

    /// <summary>Per-note pitch-glide, tracker-style: knobs along the note's own
    /// lifetime. Null = a plain note. Owned by the note, not its pattern, so a
    /// clip duplicated three times glides three different ways.</summary>
    public List<BendVertex>? Bend { get; set; }

    /// <summary>Where in its sample this hit starts, 0..1 — drawn in studio
    /// with a marker on the note. Only read when the pattern's loop is
    /// sliced: on a plain loop a tracker pattern's notes are pitches and
    /// would shift its meaning. A tracker's S xx, on disk.</summary>
    public float SliceOffset { get; set; }
}

/// <summary>One control point on a note's bend shape, in beats from the note's start.
/// Semitones is *relative to the note's own pitch* — bending is deviation, not a target —
/// so transposing a note carries its glide with it and "+12" always means an octave up.</summary>
public sealed class BendVertex
{
    /// <summary>
    /// Measured in beats from the note's own start, not from the pattern's start, so moving the
    /// note leaves its bend shape where it was on the note.
    /// </summary>
    public double Beats { get; set; }
    /// <summary>
    /// This is an offset from the note's pitch, so 0 means the note's own pitch, not MIDI pitch 0.
    /// </summary>
    public float Semitones { get; set; }

    /// <summary>How this segment leans into the next vertex, -1..1 (0 = straight line).
    /// Owned by the vertex that starts the segment — the last vertex's is unused.</summary>
    public float Curvature { get; set; }
}

/// <summary>Reusable note block. Lives in `Project.Library`; many
/// `PatternInstance` items in the arrangement may reference it. Editing a
/// pattern updates every reference at once.</summary>
public sealed class Pattern
{
    /// <summary>
    /// The arrangement refers to patterns by this Id through PatternInstance.PatternId, so changing
    /// it breaks every placement of the pattern.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// An empty name is the default, so an unnamed pattern loads as "" rather than null.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>Pattern length in bars.</summary>
    public double LengthBars { get; set; } = 1;

    /// <summary>Every pattern is pitched against exactly one pack. Null only in a
    /// v0.2 save — the repair pass settles those on the mix they had (the author's,
    /// or the core's for a record that never named one) before anything runs against
    /// it. A pattern does not change packs quietly: a drum grid pointed at a soft
    /// synth is a wrong sound with no way back.</summary>
    public Guid? PackId { get; set; }

    /// <summary>The loop this pattern is cut to. Null — the common case — is a plain
    /// pattern: notes are the sound and nothing else is kept. Set, the grid is
    /// slice hits and this is the *selection* — what cutting this slot picked. It is
    /// kept beside the grid deliberately: it is what the producer chose, and it is
    /// what survives an unusable loop — the grid *renders* empty while it is, and
    /// comes back by itself when a mix arrives that has it. Empty cells are
    /// unaffected: they stay rests, always.</summary>
    public Guid? LoopId { get; set; }

    /// <summary>True when the pattern is cut to a pack loop. Computed, not stored.</summary>
    [JsonIgnore]
    public bool AwaitsPackLoop => LoopId.HasValue;

    /// <summary>Notes in pattern-local beat coordinates. Ordering is
    /// "StartBeats ascending then Pitch ascending"; consumers re-sort
    /// after edits so the file's logical order stays stable.</summary>
    public List<Note> Notes { get; set; } = new();

    /// <summary>The tick-grid used by step sequencers, trackers and
    /// sample players, and the arrangement's playhead rate. 192 ticks per bar.
    /// Computed, not stored.</summary>
    [JsonIgnore]
    public int LengthTicks
    {
        // Rounds to the nearest tick and never returns less than one tick. For example, 0.5 bars
        // gives 96 ticks, and 0.001 bars gives 1 tick rather than 0.
        get => Math.Max(1, (int)Math.Round(LengthBars * 192));
        // The setter floors at 1 tick before dividing, so setting 0 or a negative value stores
        // 1/192 of a bar rather than an empty pattern.
        set => LengthBars = Math.Max(1, value) / 192.0;
    }

    /// <summary>The length in beats — four beats to a bar.</summary>
    [JsonIgnore]
    public double LengthBeats { get => LengthBars * 4; }
}

/// <summary>One placement of a pattern in the arrangement. Bar is the
/// integer position on the global bar grid (0..). Tempo-independent —
/// the project's BpmSchedule supplies seconds at render.</summary>
public sealed class PatternInstance
{
    /// <summary>
    /// The same pattern can be placed many times, and each placement has its own Id, so instances
    /// can be told apart even at the same bar.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// This refers to a Pattern in Project.Library by its Id. Several instances may share one Id,
    /// and editing that pattern changes all of them.
    /// </summary>
    public Guid PatternId { get; set; }
    /// <summary>
    /// Counted in whole bars from 0. A fraction of a bar cannot be stored, so placements always
    /// line up with bar starts.
    /// </summary>
    public int Bar { get; set; }
}

/// <summary>One edge of the project graph: a source port into a destination
/// port. All data flowing through a wire is float. Most ports carry a single
/// float value; ports flagged <see cref="PortFlag.Multi"/> instead carry every
/// event in the window, and the wire may scale those events on the way through.</summary>
public sealed class Wire
{
    /// <summary>
    /// A missing Id in a saved file yields a new Guid on every load, so that wire's identity is not
    /// stable across loads until it is saved again.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? FromModuleId { get; set; }
    /// <summary>
    /// Ports are named by string id on their module, so renaming a port id in a module breaks saved
    /// wires that point to it.
    /// </summary>
    public string FromPortId { get; set; } = "";
    public Guid? ToModuleId { get; set; }
    public string ToPortId { get; set; } = "";

    /// <summary>Optional. When both ends are set, every event that crosses this
    /// wire is rescaled from <c>0..1</c> into <c>[ScaleMin, ScaleMax]</c>. Only
    /// ports flagged <see cref="PortFlag.Multi"/> keep their events on the wire —
    /// a single value has nothing to be rescaled into — and the data type stays
    /// float throughout.</summary>
    public float? ScaleMin { get; set; }
    /// <summary>
    /// ScaleMin may be greater than ScaleMax; the wire then maps 0..1 onto a falling range. When
    /// only one end is set, no rescaling happens.
    /// </summary>
    public float? ScaleMax { get; set; }
}

/// <summary>An automation lane — a per-parameter mini-timeline.
/// Binds to one parameter exposed by one module, at arrangement
/// scope. Points are beat-relative to project start; linear interpolation
/// between points. Normalised 0..1 in storage — each parameter's range maps
/// into 0..1 and back, so the lane mechanism stays uniform.</summary>
public sealed class AutomationLane
{
    /// <summary>
    /// A fresh Guid is made whenever a lane is built without one, so a save that lacks an Id still
    /// loads with a unique lane.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Which module instance this lane targets.</summary>
    public Guid? ModuleInstanceId { get; set; }

    /// <summary>Which parameter on that module the lane writes, by id.</summary>
    public string ParamId { get; set; } = "";

    /// <summary>This lane's own shaping, applied where the lane is played
    /// rather than in the moving — "Zoom 2x 80%" is one lane looping twice as
    /// often, not four remembered moves per leg. Null is deliberate: it is a
    /// plain lane with no opinion to carry, not a transform with its sliders
    /// at zero.</summary>
    public LaneTransform? Transform { get; set; }

    /// <summary>Sorted by beat ascending after edits.</summary>
    public List<AutomationPoint> Points { get; set; } = new();

    /// <summary>Trick regions: time windows over which the lane's OUTPUT is replaced
    /// by a deterministic pattern (spin, LFO, duck) whose graph-side phase keeps
    /// running through the window, then rejoins the handdrawn value in phase.
    /// Overlaps resolve by declared order — the last region covering a beat wins. An
    /// empty list (the default) means the lane is pure handdrawn, byte-identical to
    /// v0.3.0 behaviour.</summary>
    public List<TrickRegion> TrickRegions { get; set; } = new();
}

/// <summary>One conditional region of a trick lane: a transform the graph applies
/// to the lane's OUTPUT over [<see cref="StartBeats"/>, <see cref="EndBeats"/>),
/// whose value fades into and out of the region over one bar. Never written back
/// to the lane's stored value — the drawn points stay the truth for editing and
/// persistence. See <c>AutomationTricks</c> for the equations.</summary>
public sealed class TrickRegion
{
    /// <summary>
    /// The region covers the half-open window StartBeats to EndBeats, so a region ending at beat 8
    /// and another starting at beat 8 touch without overlapping.
    /// </summary>
    public double StartBeats { get; set; }
    public double EndBeats { get; set; }

    /// <summary>The effect — see <c>AutomationTricks</c> for the equations.</summary>
    public short Type { get; set; }

    /// <summary>LFO rate (cycles/bar) and spin speed (turns/second). Unused by
    /// duck, so its editor never offered one.</summary>
    public float Speed { get; set; } = 4f;

    /// <summary>Wave amplitude, centered on the value at engagement, [0,1].
    /// Unused by spin.</summary>
    public float DepthStart { get; set; } = 1f;

    /// <summary>
    /// This is the depth at the region's end; the name pairs it with DepthStart. It uses the same
    /// 0..1 range and is likewise unused by spin.
    /// </summary>
    public float DepthEnd { get; set; } = 1f;

    /// <summary>The spin's current angle, in revolutions from the window start.
    /// Held while the user drags the knob (the base changes); advances at Speed
    /// in the graph. It is an absolute position — storing it makes the knob
    /// round-trip.</summary>
    public float Pos { get; set; }
}
