namespace Selbevex.Core;

/// <summary>
/// The recorded movements of one pass over automatable parameters.
///
/// One gesture's movements are one <b>take</b> per parameter: the first touch snapshots the
/// lane's points, so the whole gesture commits as one edit and undo is one step; a later touch
/// of the same parameter appends to the take instead of re-snapshotting.
///
/// Each take is a list of runs: a run is cut when a non-latched take is released or when song
/// time jumps backwards, and the runs are laid over the lane's original points when the pass
/// is built into an edit.
/// </summary>
public sealed class AutomationPass
{
    /// <summary>
    /// How long, in milliseconds, a non-latched take keeps recording after its last movement once
    /// no pointer is down.
    /// </summary>
    public const long ReleaseMs = 250;

    /// <summary>
    /// How far, in beats, song time must move backwards before a run is cut: smaller steps back
    /// are rounding, not a seek.
    /// </summary>
    private const double JumpBeats = 1e-6;

    private readonly Dictionary<AutomationTarget, Take> takes = new();
    /// <summary>
    /// The dictionary gives no reliable order, so the first-touch order is kept here for Tick,
    /// Finish and BuildEdit.
    /// </summary>
    private readonly List<AutomationTarget> order = new();

    /// <summary>
    /// Returns a snapshot, so enumerating it while Touch adds a take does not fail.
    /// </summary>
    public IReadOnlyList<Take> Takes
        => [.. this.order.Select(target => this.takes[target])];

    public bool IsEmpty => this.order.Count == 0;

    /// <summary>
    /// One movement of one parameter at song beat <paramref name="beat"/>. The first touch of a
    /// parameter snapshots <paramref name="originalPoints"/> for undo and <paramref name="fromValue"/>
    /// as the lane's value before; later touches append to the same take. Off records nothing.
    /// </summary>
    public void Touch(
        AutomationTarget target,
        AutomationMode mode,
        float fromValue,
        float value,
        double beat,
        long nowMs,
        List<AutomationPoint>? originalPoints)
    {
        // This returns before TakeFor, so Off never creates a take or a snapshot.
        if (mode == AutomationMode.Off)
            return;

        // fromValue and originalPoints count only on the first touch. Later touches keep the
        // take's snapshot.
        var take = this.TakeFor(target, fromValue, originalPoints);
        take.Value = value;
        take.LastChangeMs = nowMs;
        // The take only ever becomes latched here, never unlatched: once a latching mode has
        // touched it, it stays latched for the pass.
        take.Latched |= mode is AutomationMode.Latch;
        // A touch after the run has ended opens a new run.
        take.Current ??= [];
        // Several touches at one beat keep only the latest value.
        Append(take, beat, value, replaceAtSameBeat: true);
    }

    /// <summary>
    /// Starts a latched take on a parameter at its live value, with a first point at
    /// <paramref name="beat"/>, before any movement.
    /// </summary>
    public void Arm(AutomationTarget target, float value, double beat, List<AutomationPoint>? originalPoints)
    {
        var take = this.TakeFor(target, value, originalPoints);
        take.Value = value;
        take.Latched = true;
        take.Current ??= [];
        Append(take, beat, value, replaceAtSameBeat: true);
    }

    /// <summary>
    /// The live value of a parameter with a take, which later ticks record. No effect on a
    /// parameter with no take.
    /// </summary>
    public void SetValue(AutomationTarget target, float value)
    {
        if (this.takes.TryGetValue(target, out var take))
            take.Value = value;
    }

    /// <summary>
    /// One recording tick at song beat <paramref name="beat"/>: every open run gets a point at its
    /// take's value, and a non-latched take released for <see cref="ReleaseMs"/> with no pointer
    /// down ends its run.
    /// </summary>
    public void Tick(double beat, bool pointerDown, long nowMs)
    {
        foreach (var target in this.order)
        {
            var take = this.takes[target];
            if (take.Current == null)
                continue;
            // A tick records the held value even without movement, so a parameter left at rest
            // draws a flat line.
            Append(take, beat, take.Value, replaceAtSameBeat: false);
            // The run stays open while a pointer is down. Latched takes stay open until Finish.
            if (!take.Latched && !pointerDown && nowMs - take.LastChangeMs >= ReleaseMs)
                EndRun(take);
        }
    }

    /// <summary>
    /// The pass is over (play stopped): every take still recording writes one final sample and the
    /// current run ends.
    /// </summary>
    public void Finish(double beat)
    {
        foreach (var target in this.order)
        {
            var take = this.takes[target];
            if (take.Current == null)
                continue;
            // The final sample at the stop beat makes the run reach the point where play stopped.
            Append(take, beat, take.Value, replaceAtSameBeat: false);
            EndRun(take);
        }
    }

    /// <summary>
    /// A take's final points: its <see cref="Take.OriginalPoints"/> with each finished run, thinned
    /// by <paramref name="tolerance"/>, laid over them in order; with <paramref name="includeCurrent"/>
    /// the open run too, open-ended.
    /// </summary>
    public static List<AutomationPoint> Result(Take take, float tolerance, bool includeCurrent = false)
    {
        ArgumentNullException.ThrowIfNull(take);

        var result = take.OriginalPoints == null ? [] : Clone(take.OriginalPoints);
        bool empty = result.Count == 0; // No points yet: the first run starts from the take's from-value.
        // Runs are laid in recording order, so a later run overwrites an earlier one where they
        // overlap.
        foreach (var run in take.Runs)
            result = Overlay(result, Thin(run, tolerance), take.FromValue, openEnded: false, ref empty);
        if (includeCurrent && take.Current is { Count: > 0 } current)
            result = Overlay(result, Thin(current, tolerance), take.FromValue, openEnded: true, ref empty);
        return result;
    }

    /// <summary>
    /// <paramref name="run"/> laid over <paramref name="points"/>: its points replace everything
    /// between its first and last beats, and the points outside stay. Where the lane's value at the
    /// run's start differs from the run, a point at that value precedes it (at
    /// <paramref name="fromValue"/> when there are no points yet); likewise at its end, unless
    /// <paramref name="openEnded"/>, which also drops everything after the run.
    /// <paramref name="empty"/> carries "the result contains no points yet" between a take's runs.
    /// </summary>
    public static List<AutomationPoint> Overlay(
        List<AutomationPoint> points,
        List<AutomationPoint> run,
        float fromValue,
        bool openEnded,
        ref bool empty)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(run);

        // Returns the same list, not a copy, and leaves empty as it was.
        if (run.Count == 0)
            return points;
        double left = run[0].Beats;
        double right = run[^1].Beats;
        var result = new List<AutomationPoint>(points.Count + run.Count + 2);
        // Both values are read from the points before the run replaces them.
        float before = empty ? fromValue : ValueAt(points, left);
        float after = empty ? fromValue : ValueAt(points, right);
        foreach (var point in points)
        {
            if (point.Beats < left)
                result.Add(Copy(point));
        }

        // The two points at the same beat form a vertical step: the lane keeps its old value up to
        // the run, then jumps. On an empty result the step is always written, so the lane starts
        // at fromValue.
        if (before != run[0].Value || empty)
            result.Add(new() { Beats = left, Value = before });
        foreach (var point in run)
            result.Add(Copy(point));
        if (!openEnded)
        {
            // On an empty result no closing point is added, so the run's last value holds
            // afterward.
            if (!empty && after != run[^1].Value)
                result.Add(new() { Beats = right, Value = after });
            foreach (var point in points)
            {
                // Points exactly at the run's first or last beat are dropped in favour of the
                // run's own.
                if (point.Beats > right)
                    result.Add(Copy(point));
            }
        }

        empty = false;
        return result;
    }

    /// <summary>
    /// The run thinned: a point is kept where its vertical distance from the line between its
    /// kept neighbours exceeds <paramref name="tolerance"/>; both ends always stay.
    /// </summary>
    public static List<AutomationPoint> Thin(List<AutomationPoint> run, float tolerance)
    {
        ArgumentNullException.ThrowIfNull(run);

        if (run.Count <= 2)
            return Clone(run);

        // Each span keeps its point of largest vertical deviation when that deviation exceeds the
        // tolerance, then splits at it. An explicit stack is used, so a long run does not recurse
        // deeply.
        var keep = new bool[run.Count];
        keep[0] = keep[^1] = true;
        var pending = new Stack<(int Start, int End)>();
        pending.Push((0, run.Count - 1));
        while (pending.Count > 0)
        {
            var (start, end) = pending.Pop();
            if (end - start < 2)
                continue;
            var from = run[start];
            var to = run[end];
            double span = to.Beats - from.Beats;
            double worst = -1;
            int worstIndex = -1;
            for (int i = start + 1; i < end; i++)
            {
                // A zero beat span measures against the span's first value.
                double u = span <= 0 ? 0 : (run[i].Beats - from.Beats) / span;
                double expected = from.Value + (to.Value - from.Value) * u;
                double setback = Math.Abs(run[i].Value - expected);
                // Strictly greater: among equal deviations, the earliest is kept.
                if (setback > worst)
                {
                    worst = setback;
                    worstIndex = i;
                }
            }

            // A deviation equal to the tolerance is dropped. Run (0,0),(1,0.8),(2,1) keeps its
            // middle point at tolerance 0.1 (deviation 0.3), and collinear points always go.
            if (worst > tolerance)
            {
                keep[worstIndex] = true;
                pending.Push((start, worstIndex));
                pending.Push((worstIndex, end));
            }
        }

        var result = new List<AutomationPoint>();
        for (int i = 0; i < run.Count; i++)
        {
            if (keep[i])
                result.Add(Copy(run[i]));
        }

        return result;
    }

    /// <summary>
    /// The lane's value at beat <paramref name="beat"/>, interpolated straight between points;
    /// before the first and after the last point it holds their values; an empty lane reads zero.
    /// </summary>
    public static float ValueAt(List<AutomationPoint> points, double beat)
    {
        ArgumentNullException.ThrowIfNull(points);

        if (points.Count == 0)
            return 0;
        int index = 0;
        // Assumes points sorted by beat. Where several points share a beat, the last of them is
        // used, so b is always strictly later and the division below is never by zero.
        while (index < points.Count && points[index].Beats <= beat)
            index++;
        if (index == 0)
            return points[0].Value;
        if (index == points.Count)
            return points[^1].Value;
        var a = points[index - 1];
        var b = points[index];
        float u = (float)((beat - a.Beats) / (b.Beats - a.Beats));
        return a.Value + (b.Value - a.Value) * u;
    }

    /// <summary>
    /// All takes with finished runs as one composite edit, in the order they began, so undo takes
    /// the whole pass back in one step: a points edit for a lane that exists, an add for one that
    /// does not. A take whose channel is gone edits nothing. Null when nothing was recorded.
    /// </summary>
    public CompositeEdit? BuildEdit(Song song, Func<AutomationTarget, float> toleranceFor)
    {
        ArgumentNullException.ThrowIfNull(song);
        ArgumentNullException.ThrowIfNull(toleranceFor);

        var edits = new List<IEdit>();
        foreach (var take in this.Takes)
        {
            // A take with only an open run adds nothing, so Finish has to come first.
            if (take.Runs.Count == 0)
                continue;
            var channel = song.Channels.Find(c => c.Id == take.Target.ChannelId);
            if (channel == null)
                continue;
            var points = Result(take, toleranceFor(take.Target));
            var lane = FindLane(channel, take.Target);
            // The check is on the lane as it is now: a lane deleted since the first touch is
            // re-added.
            if (lane == null)
                edits.Add(new AddAutomationLaneEdit(channel.Id, new()
                {
                    ModuleInstanceId = take.Target.ModuleInstanceId,
                    ParamId = take.Target.ParamId,
                    Points = points,
                }));
            else
                edits.Add(new SetAutomationLanePointsEdit(
                    channel.Id,
                    lane.Id,
                    take.OriginalPoints ?? [],
                    points));
        }

        // Null rather than an empty composite, so an empty pass adds no undo step.
        return edits.Count == 0 ? null : new("record automation", edits);
    }

    /// <summary>The channel's lane for the addressed parameter, or null.</summary>
    public static AutomationLane? FindLane(Channel channel, AutomationTarget target)
    {
        ArgumentNullException.ThrowIfNull(channel);

        // Parameter ids must match exactly, case included.
        return channel.AutomationLanes.FirstOrDefault(lane =>
            lane.ModuleInstanceId == target.ModuleInstanceId
            && string.Equals(lane.ParamId, target.ParamId, StringComparison.Ordinal));
    }

    private Take TakeFor(AutomationTarget target, float fromValue, List<AutomationPoint>? originalPoints)
    {
        if (!this.takes.TryGetValue(target, out var take))
        {
            // The only place a snapshot is taken: on the target's first take in this pass.
            take = new(target, fromValue, originalPoints);
            this.takes[target] = take;
            this.order.Add(target);
        }

        return take;
    }

    private static void Append(Take take, double beat, float value, bool replaceAtSameBeat)
    {
        // Every caller makes sure Current is set first: Touch and Arm assign it, and Tick and
        // Finish skip null.
        var current = take.Current!;
        if (current.Count > 0)
        {
            double last = current[^1].Beats;
            if (beat < last - JumpBeats)
            {
                // Song time moved backwards: the run ends there and a new one starts from this
                // point, so nothing interpolates through the jump.
                EndRun(take);
                current = take.Current = [];
            }
            else if (beat <= last)
            {
                // Same beat, or a step back too small to be a seek: a touch replaces the last
                // value, a tick adds nothing.
                if (replaceAtSameBeat)
                    current[^1].Value = value;
                return;
            }
        }

        // Within a run, beats strictly increase.
        current.Add(new() { Beats = beat, Value = value });
    }

    private static void EndRun(Take take)
    {
        // An empty run is discarded rather than stored.
        if (take.Current is { Count: > 0 } current)
            take.Runs.Add(current);
        take.Current = null;
    }

    /// <summary>
    /// A full copy, shape and curve included, so untouched points and undo keep their segments.
    /// </summary>
    private static AutomationPoint Copy(AutomationPoint p) => AutomationCurve.Copy(p);

    private static List<AutomationPoint> Clone(List<AutomationPoint> points)
        => points.Select(Copy).ToList();

    /// <summary>
    /// One target's movements of the pass: the lane's points at the first touch, the finished
    /// runs, and the run still open.
    /// </summary>
    public sealed class Take
    {
        internal Take(AutomationTarget target, float fromValue, List<AutomationPoint>? original)
        {
            this.Target = target;
            this.FromValue = fromValue;
            // Cloned, so later edits to the lane do not change what undo restores.
            this.OriginalPoints = original == null ? null : Clone(original);
        }

        public AutomationTarget Target { get; }

        /// <summary>
        /// The value the lane read just before the take's first movement: where a first run starts
        /// on a lane with no points.
        /// </summary>
        public float FromValue { get; }

        /// <summary>
        /// The lane's points at the first movement, for undo; null when the lane did not exist.
        /// </summary>
        public List<AutomationPoint>? OriginalPoints { get; }

        /// <summary>Whether the lane existed when recording started.</summary>
        public bool LaneExisted => this.OriginalPoints != null;

        /// <summary>The finished runs.</summary>
        public List<List<AutomationPoint>> Runs { get; } = new();

        /// <summary>The run the movements append to; null between runs.</summary>
        public List<AutomationPoint>? Current { get; internal set; }

        /// <summary>
        /// Whether the take keeps its run open after release: set by the latching modes and by
        /// arming.
        /// </summary>
        public bool Latched { get; internal set; }

        /// <summary>Milliseconds of the latest movement: the release time counts from here.</summary>
        public long LastChangeMs { get; internal set; }

        /// <summary>The parameter's latest value, which ticks record.</summary>
        public float Value { get; internal set; }

        /// <summary>Whether a run is open.</summary>
        public bool IsRecording => this.Current != null;
    }
}
