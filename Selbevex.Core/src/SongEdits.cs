namespace Selbevex.Core;

/// <summary>
/// Moves a loop clip to another bar and tick, possibly on another channel.
/// Moving a clip between channels files its pattern with the target channel.
/// </summary>
public sealed class MoveClipEdit : IEdit
{
    public Guid ClipId { get; }
    public Guid FromChannelId { get; }
    public int FromBar { get; }
    public int FromTick { get; }
    public Guid ToChannelId { get; }
    public int ToBar { get; }
    public int ToTick { get; }

    /// <summary>The clip's start tick before the last move.</summary>
    private int priorTick = -1;

    /// <summary>
    /// A tick of -1 is the default for both ends; Apply writes it to StartTick unchanged.
    /// </summary>
    public MoveClipEdit(Guid clipId, Guid fromChannelId, int fromBar,
        Guid toChannelId, int toBar, int fromTick = -1, int toTick = -1)
    {
        ClipId = clipId;
        FromChannelId = fromChannelId;
        FromBar = fromBar;
        FromTick = fromTick;
        ToChannelId = toChannelId;
        ToBar = toBar;
        ToTick = toTick;
    }

    public string Description => "move clip";

    public void Apply(Song song) => Move(song, FromChannelId, ToChannelId, ToBar, ToTick);
    /// <summary>
    /// Revert runs the same move backwards; with the default -1 FromTick it writes back the start
    /// tick the clip had before Apply.
    /// </summary>
    public void Revert(Song song) => Move(song, ToChannelId, FromChannelId, FromBar, FromTick >= 0 ? FromTick : priorTick);

    private void Move(Song song, Guid fromChannelId, Guid toChannelId, int bar, int tick)
    {
        var source = EditTargets.RequireChannel(song, fromChannelId);
        var clip = EditTargets.RequireClip(source, ClipId);
        // Within one channel only the position changes, and the clip keeps its place in the clip
        // list.
        if (fromChannelId != toChannelId)
        {
            source.Clips.Remove(clip);
            var target = EditTargets.RequireChannel(song, toChannelId);
            // The clip is appended at the end of the target list, so after a round trip between
            // channels its order in the source list can differ.
            target.Clips.Add(clip);
            // The clip's pattern is filed with the target channel.
            if (clip.PatternId is { } id) PatternBank.File(target, id, null);
        }
        priorTick = clip.StartTick;
        clip.Bar = bar;
        clip.StartTick = tick;
    }
}

/// <summary>Adds a note to a pattern.</summary>
public sealed class AddNoteEdit : IEdit
{
    public Guid PatternId { get; }
    public Note Note { get; }

    public AddNoteEdit(Guid patternId, Note note)
    {
        ArgumentNullException.ThrowIfNull(note);
        PatternId = patternId;
        Note = note;
    }

    public string Description => "add note";

    public void Apply(Song song) =>
        EditTargets.RequirePattern(song, PatternId).Notes.Add(Note);

    public void Revert(Song song)
    {
        var pattern = EditTargets.RequirePattern(song, PatternId);
        // The note is found by id, not by reference, so revert still works if the pattern holds an
        // equal note under the same id.
        pattern.Notes.Remove(EditTargets.RequireNote(pattern, Note.Id));
    }
}

/// <summary>Removes a note; keeps it and its position for undo.</summary>
public sealed class DeleteNoteEdit : IEdit
{
    public Guid PatternId { get; }
    public Guid NoteId { get; }

    private Note? removed;
    private int removedIndex;

    public DeleteNoteEdit(Guid patternId, Guid noteId)
    {
        PatternId = patternId;
        NoteId = noteId;
    }

    public string Description => "delete note";

    public void Apply(Song song)
    {
        var pattern = EditTargets.RequirePattern(song, PatternId);
        var note = EditTargets.RequireNote(pattern, NoteId);
        removed = note;
        // The index is recorded so revert can put the note back in its old position in the list.
        removedIndex = pattern.Notes.IndexOf(note);
        pattern.Notes.RemoveAt(removedIndex);
    }

    public void Revert(Song song)
    {
        if (removed is null) throw new InvalidOperationException(
            "DeleteNoteEdit reverted before it was applied.");
        var pattern = EditTargets.RequirePattern(song, PatternId);
        // The index is clamped to the current count, since other edits may have shortened the
        // list; for example, index 5 in a list of 3 inserts at 3.
        pattern.Notes.Insert(Math.Min(removedIndex, pattern.Notes.Count), removed);
    }
}

/// <summary>Changes a note's pitch, start and length; repeated drags coalesce.</summary>
public sealed class ChangeNoteEdit : IEdit
{
    public Guid PatternId { get; }
    public Guid NoteId { get; }
    public float FromPitch { get; }
    public double FromStartBeats { get; }
    public double FromLengthBeats { get; }
    public float ToPitch { get; private set; }
    public double ToStartBeats { get; private set; }
    public double ToLengthBeats { get; private set; }

    public ChangeNoteEdit(Guid patternId, Guid noteId,
        float fromPitch, double fromStartBeats, double fromLengthBeats,
        float toPitch, double toStartBeats, double toLengthBeats)
    {
        PatternId = patternId;
        NoteId = noteId;
        FromPitch = fromPitch;
        FromStartBeats = fromStartBeats;
        FromLengthBeats = fromLengthBeats;
        ToPitch = toPitch;
        ToStartBeats = toStartBeats;
        ToLengthBeats = toLengthBeats;
    }

    public string Description => "edit note";

    public void Apply(Song song)
    {
        var note = EditTargets.RequireNote(EditTargets.RequirePattern(song, PatternId), NoteId);
        note.Pitch = ToPitch;
        note.StartBeats = ToStartBeats;
        note.LengthBeats = ToLengthBeats;
    }

    public void Revert(Song song)
    {
        var note = EditTargets.RequireNote(EditTargets.RequirePattern(song, PatternId), NoteId);
        note.Pitch = FromPitch;
        note.StartBeats = FromStartBeats;
        note.LengthBeats = FromLengthBeats;
    }

    /// <summary>
    /// Coalescing keeps this edit's From values and takes the later edit's To values, so undo
    /// returns to the state before the whole drag.
    /// </summary>
    public bool TryCoalesceWith(IEdit next)
    {
        if (next is not ChangeNoteEdit change || change.NoteId != NoteId || change.PatternId != PatternId)
        {
            return false;
        }

        ToPitch = change.ToPitch;
        ToStartBeats = change.ToStartBeats;
        ToLengthBeats = change.ToLengthBeats;
        return true;
    }
}

/// <summary>
/// Moves several notes at once and undoes them in one step. A drag that
/// re-emits the same selection coalesces into one history entry.
/// </summary>
public sealed class ChangeNotesEdit : IEdit
{
    /// <summary>One note's drag, from grab to release (beats for the position).</summary>
    public readonly struct Move
    {
        public Move(Guid noteId, float fromPitch, double fromStartBeats,
            float toPitch, double toStartBeats)
        {
            NoteId = noteId;
            FromPitch = fromPitch;
            FromStartBeats = fromStartBeats;
            ToPitch = toPitch;
            ToStartBeats = toStartBeats;
        }

        public Guid NoteId { get; }
        public float FromPitch { get; }
        public double FromStartBeats { get; }
        public float ToPitch { get; }
        public double ToStartBeats { get; }

        public Move WithTarget(float pitch, double startBeats) =>
            new(NoteId, FromPitch, FromStartBeats, pitch, startBeats);
    }

    private readonly List<Move> moves;

    public ChangeNotesEdit(Guid patternId, IEnumerable<Move> moves, string description = "move notes")
    {
        ArgumentNullException.ThrowIfNull(moves);
        PatternId = patternId;
        // The moves are copied into a private list, so the caller's sequence can change afterwards
        // without affecting this edit.
        this.moves = [.. moves];
        if (this.moves.Count == 0)
        {
            throw new ArgumentException("A note move needs at least one note.", nameof(moves));
        }
        Description = description;
    }

    public Guid PatternId { get; }
    public string Description { get; }
    public int Count => moves.Count;
    public IReadOnlyList<Move> Moves => moves;

    public void Apply(Song song)
    {
        var pattern = EditTargets.RequirePattern(song, PatternId);
        foreach (var move in moves)
        {
            var note = EditTargets.RequireNote(pattern, move.NoteId);
            note.Pitch = move.ToPitch;
            note.StartBeats = move.ToStartBeats;
        }
    }

    public void Revert(Song song)
    {
        var pattern = EditTargets.RequirePattern(song, PatternId);
        foreach (var move in moves)
        {
            var note = EditTargets.RequireNote(pattern, move.NoteId);
            note.Pitch = move.FromPitch;
            note.StartBeats = move.FromStartBeats;
        }
    }

    /// <summary>
    /// Coalescing requires the same pattern, the same number of moves and the same note ids in the
    /// same order.
    /// </summary>
    public bool TryCoalesceWith(IEdit next)
    {
        if (next is not ChangeNotesEdit change || change.PatternId != PatternId
            || change.moves.Count != moves.Count)
        {
            return false;
        }

        // A drag re-emits the same selection; anything else stays its own step.
        for (var i = 0; i < moves.Count; i++)
        {
            if (change.moves[i].NoteId != moves[i].NoteId)
            {
                return false;
            }
        }

        // All ids are checked first, so a mismatch part-way through never leaves this edit
        // half-updated.
        for (var i = 0; i < moves.Count; i++)
        {
            // Only the targets change; each move keeps the pitch and start it had at the grab.
            moves[i] = moves[i].WithTarget(change.moves[i].ToPitch, change.moves[i].ToStartBeats);
        }
        return true;
    }
}

/// <summary>
/// Changes one note's pitch bend -- the vertex list or none. A following edit
/// of the same note coalesces into the original before value and the final
/// value, so one drag undoes in one step.
/// </summary>
public sealed class SetNoteBendEdit : IEdit
{
    public Guid PatternId { get; }
    public Guid NoteId { get; }
    public List<BendVertex>? FromBend { get; }
    public List<BendVertex>? ToBend { get; private set; }

    public SetNoteBendEdit(Guid patternId, Guid noteId, List<BendVertex>? fromBend, List<BendVertex>? toBend)
    {
        PatternId = patternId;
        NoteId = noteId;
        // Both bends are deep-copied on input, so the caller can keep editing its vertex lists
        // without changing this history entry.
        FromBend = Clone(fromBend);
        ToBend = Clone(toBend);
    }

    public string Description => "bend note";

    public void Apply(Song song) =>
        EditTargets.RequireNote(EditTargets.RequirePattern(song, PatternId), NoteId).Bend = Clone(ToBend);

    public void Revert(Song song) =>
        EditTargets.RequireNote(EditTargets.RequirePattern(song, PatternId), NoteId).Bend = Clone(FromBend);

    public bool TryCoalesceWith(IEdit next)
    {
        if (next is not SetNoteBendEdit change || change.NoteId != NoteId || change.PatternId != PatternId)
        {
            return false;
        }

        // A null ToBend coalesces too, so a drag that ends by removing the bend undoes back to
        // FromBend.
        ToBend = Clone(change.ToBend);
        return true;
    }

    /// <summary>
    /// A null bend means no bend and stays null, while an empty list stays an empty list.
    /// </summary>
    private static List<BendVertex>? Clone(List<BendVertex>? bend)
    {
        if (bend is null) return null;
        var copy = new List<BendVertex>(bend.Count);
        foreach (var v in bend) copy.Add(new BendVertex { Beats = v.Beats, Semitones = v.Semitones, Curvature = v.Curvature });
        return copy;
    }
}
