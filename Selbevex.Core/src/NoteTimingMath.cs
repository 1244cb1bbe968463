namespace Selbevex.Core;

/// <summary>
/// Note-timing maths, kept UI-agnostic so the questions a user hits — does the push snap into
/// the grid, what does a given strength mean — are answered here and can be unit-tested.
/// </summary>
public static class NoteTimingMath
{
    /// <summary>Shortest note worth keeping, 1/64 of a beat. Keeps a push off the grid from
    /// leaving length <= 0.</summary>
    public const double MinLengthBeats = 0.015625;

    /// <summary>Velocity floor, so a humanise pass can't write a note too quiet to play.</summary>
    public const float MinVelocity = 0.05f;

    /// <summary>Grid pitch in beats. The time signature's beat scale is an explicit argument.
    /// </summary>
    /// <param name="noteValue">Denominator of the grid fraction, so 16 for a 16th.</param>
    /// <param name="beatUnitScale">Time signature's BeatDurationMultiplier.</param>
    public static double GridBeats(int noteValue, bool triplet, double beatUnitScale)
    {
        // A non-positive note value or beat scale throws, so the divisions below never see zero.
        if (noteValue <= 0 || beatUnitScale <= 0d)
            throw new ArgumentOutOfRangeException(nameof(noteValue));
        // Whole-note fraction in quarters, so 16 gives 0.25 and a triplet 16th gives about 0.1667,
        // before the beat scale divides it.
        var quarters = 4d / noteValue;
        if (triplet)
            quarters *= 2d / 3d;          // three in the space of two
        return quarters / beatUnitScale;
    }

    /// <summary>One note's timing, as a value.</summary>
    public readonly record struct Timing(double StartBeats, double LengthBeats, float Velocity);

    /// <summary>Pull notes towards <paramref name="gridBeats"/> lines.</summary>
    /// <param name="strength">0..1, linear between where they are and where the line is.</param>
    /// <param name="ends">Quantize note ENDS as well as starts.</param>
    public static Timing[] Quantize(IReadOnlyList<Timing> notes, double gridBeats, double strength, bool ends, double totalBeats)
    {
        ArgumentNullException.ThrowIfNull(notes);
        Validate(gridBeats, totalBeats);
        double amount = Math.Clamp(strength, 0d, 1d);
        var result = new Timing[notes.Count];
        for (int i = 0; i < notes.Count; i++)
        {
            var (startBeats, lengthBeats, velocity) = notes[i];
            double end     = startBeats + lengthBeats;
            double snapped = Snap(startBeats, gridBeats);
            // Linear pull towards the line: start 1.1 on a 0.25 grid at strength 0.5 becomes 1.05.
            double start   = startBeats + (snapped - startBeats) * amount;

            double length = lengthBeats;
            if (ends)
            {
                // An end that snaps onto or before the start's own line moves to the next line,
                // so the note isn't truncated to the length floor.
                double snappedEnd = Snap(end, gridBeats);
                // The tolerance absorbs floating error, so an end landing exactly on the start's
                // line still counts as collapsed.
                if (snappedEnd <= snapped + 1e-9)
                    snappedEnd = snapped + gridBeats;
                // Length is measured from the already moved start, so the end lands where its own
                // pull puts it.
                length = (end + (snappedEnd - end) * amount) - start;
            }
            result[i] = Fit(start, length, velocity, totalBeats);
        }
        return result;
    }

    /// <summary>Delay the off-beats. <paramref name="amount"/> 0 is straight, 1 moves each
    /// off-beat onto the triplet position.</summary>
    public static Timing[] Swing(IReadOnlyList<Timing> notes, double gridBeats, double amount, double totalBeats)
    {
        ArgumentNullException.ThrowIfNull(notes);
        Validate(gridBeats, totalBeats);
        // At amount 1 the off-beat sits a third of a grid late, which is two thirds of the pair:
        // on a 0.5 grid, 0.5 moves to about 0.667.
        double shift = Math.Clamp(amount, 0d, 1d) * gridBeats / 3d;

        var result = new Timing[notes.Count];
        for (int i = 0; i < notes.Count; i++)
        {
            var (startBeats, lengthBeats, velocity) = notes[i];
            // Off-beats are re-placed from their line, so any earlier drift is replaced by the
            // swing; all other notes pass through unchanged and unfitted.
            result[i] = TryOffbeat(startBeats, gridBeats, out double line)
                ? Fit(line + shift, lengthBeats, velocity, totalBeats)
                : notes[i];
        }
        return result;
    }

    /// <summary>True if the note is the off-beat of a <paramref name="gridBeats"/> pair, from a
    /// quarter grid early to just under half a grid late. <see cref="Swing"/>'s predicate.</summary>
    public static bool TryOffbeat(double startBeats, double gridBeats, out double line)
    {
        double pair = gridBeats * 2;
        double baseLine = Math.Floor((startBeats + gridBeats * 0.25) / pair) * pair;
        line = baseLine + gridBeats;
        double drift = startBeats - line;
        // The early bound carries a tolerance so a note exactly a quarter grid early is not lost
        // to rounding.
        return drift >= -(gridBeats * 0.25) - 1e-9 && drift < gridBeats * 0.5;
    }

    /// <summary>Random timing and velocity, pure for a seed.</summary>
    /// <param name="timingBeats">Maximum shift either side.</param>
    /// <param name="velocityAmount">Maximum proportional change, 0..1.</param>
    /// <param name="seed">The same seed reproduces the same result.</param>
    /// <param name="ids">Drifts hashed from id, so removing a note elsewhere leaves every
    /// survivor's timing where it was.</param>
    public static Timing[] Humanize(IReadOnlyList<Timing> notes, IReadOnlyList<Guid> ids,
        double timingBeats, double velocityAmount, int seed, double totalBeats)
    {
        ArgumentNullException.ThrowIfNull(notes);
        ArgumentNullException.ThrowIfNull(ids);
        if (ids.Count != notes.Count)
            throw new ArgumentException("One id per note.", nameof(ids));
        Validate(1d, totalBeats);
        double maxShift    = Math.Max(0d, timingBeats);
        double velShare    = Math.Clamp(velocityAmount, 0d, 1d);

        var result = new Timing[notes.Count];
        for (int i = 0; i < notes.Count; i++)
        {
            var (startBeats, lengthBeats, source) = notes[i];
            // The state depends on the seed and the id only, never the index, so reordering notes
            // leaves each draw where it was.
            ulong state = Mix((uint)seed ^ IdBits(ids[i]));
            // Timing is drawn before velocity; swapping the two draws changes every result for a
            // saved seed.
            double shift = Bipolar(ref state) * maxShift;
            double gain  = 1d + Bipolar(ref state) * velShare;

            float velocity = (float)Math.Clamp(source * gain, MinVelocity, 1d);
            // A source below the floor would otherwise be raised to it.
            if (velShare == 0d)
                velocity = source;  // gain 1.0 must survive the clamp untouched

            result[i] = Fit(startBeats + shift, lengthBeats, velocity, totalBeats);
        }
        return result;
    }

    /// <summary>Absolute milliseconds → beats, through BPM and the time signature's beat scale.
    /// Zero when either is not positive.</summary>
    public static double MillisecondsToBeats(double ms, double bpm, double beatUnitScale) =>
        bpm <= 0d || beatUnitScale <= 0d ? 0d : ms / 1000.0 * bpm / 60.0 / beatUnitScale;

    /// <summary>The pattern's notes that are selected, or all of them when none are selected.</summary>
    public static List<Note> Targets(Pattern pattern, IReadOnlyCollection<Guid> selected)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(selected);

        var found = new List<Note>();
        foreach (var note in pattern.Notes)
            if (selected.Count == 0 || selected.Contains(note.Id))
                found.Add(note);
        return found;
    }

    /// <summary>The before-state captured at a press, in the order given.</summary>
    public static Timing[] TimingOf(IReadOnlyList<Note> notes)
    {
        ArgumentNullException.ThrowIfNull(notes);
        var result = new Timing[notes.Count];
        for (int i = 0; i < notes.Count; i++)
            result[i] = new Timing(notes[i].StartBeats, notes[i].LengthBeats, notes[i].Velocity);
        return result;
    }

    /// <summary>The one edit a press records.</summary>
    /// <returns>Null when nothing moved, so "Apply" on an empty selection adds no Undo step.</returns>
    public static RetimeNotesEdit? BuildEdit(Guid patternId, IReadOnlyList<Note> notes,
        IReadOnlyList<Timing> after, string description)
    {
        ArgumentNullException.ThrowIfNull(notes);
        ArgumentNullException.ThrowIfNull(after);

        var changes = new List<RetimeNotesEdit.Change>();
        // after[i] must describe notes[i], and after needs at least as many entries as notes.
        for (int i = 0; i < notes.Count; i++)
        {
            var note = notes[i];
            var (start, length, velocity) = after[i];
            // Beats compare within a tolerance, but velocity compares exactly.
            if (Math.Abs(note.StartBeats - start) < 1e-9 &&
                Math.Abs(note.LengthBeats - length) < 1e-9 &&
                note.Velocity == velocity)
                continue;
            // Each change keeps both states, so Undo can put the note back.
            changes.Add(new RetimeNotesEdit.Change(note.Id,
                note.StartBeats, note.LengthBeats, note.Velocity,
                start, length, velocity));
        }
        return changes.Count == 0 ? null : new RetimeNotesEdit(patternId, changes, description);
    }

    /// <summary>
    /// Away from zero sends an exact midpoint to the later line, so 0.125 on a 0.25 grid gives 0.25
    /// every time.
    /// </summary>
    static double Snap(double beats, double grid) => Math.Round(beats / grid, MidpointRounding.AwayFromZero) * grid;

    static Timing Fit(double start, double length, float velocity, double totalBeats)
    {
        // Length is fixed first so the start clamp can use it: a 0.5 note at 3.9 in 4 beats starts
        // at 3.5.
        length = Math.Clamp(length, MinLengthBeats, Math.Max(MinLengthBeats, totalBeats));
        start  = Math.Clamp(start, 0d, Math.Max(0d, totalBeats - length));
        // Belt over the clamps above: the note must end inside the pattern.
        if (start + length > totalBeats)
            length = Math.Max(MinLengthBeats, totalBeats - start);
        return new Timing(start, length, velocity);
    }

    static void Validate(double gridBeats, double totalBeats)
    {
        // Written as not-greater-than so NaN throws as well.
        if (!(gridBeats > 0d)) throw new ArgumentOutOfRangeException(nameof(gridBeats));
        if (!(totalBeats > 0d)) throw new ArgumentOutOfRangeException(nameof(totalBeats));
    }

    /// <summary>128 bits folded to 64 — Guid.GetHashCode is 32 bits, and a birthday collision
    /// between two notes' timing draws is not an acceptable event.</summary>
    static ulong IdBits(Guid id)
    {
        Span<byte> b = stackalloc byte[16];
        id.TryWriteBytes(b);
        // Both halves take part, so ids that differ in only one half still give different bits.
        return BitConverter.ToUInt64(b) ^ BitConverter.ToUInt64(b[8..]);
    }

    /// <summary>SplitMix64 finaliser.</summary>
    static ulong Mix(ulong z)
    {
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>One draw in [-1,1] from the current state, then advances it.</summary>
    static double Bipolar(ref ulong state)
    {
        state += 0x9E3779B97F4A7C15UL;
        // The top 53 bits fill a double in [0,1), so the draw runs from -1 up to just under 1.
        return ((Mix(state) >> 11) / (double)(1UL << 53)) * 2d - 1d;
    }
}
