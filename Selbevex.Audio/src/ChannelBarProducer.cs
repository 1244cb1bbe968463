using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The read-ahead producer. Renders the NEXT bar of a channel while the current one
/// is being read, handing it over by swapping slots.
/// </summary>
public sealed class ChannelBarProducer
{
    private readonly Song _song;
    private readonly Channel _channel;
    private readonly int _sampleRate;
    private readonly int _barFrames;
    private ChannelModuleGraph? _graph;
    private Slot _current;
    private Slot _next;
    /// <summary>
    /// Frame the graph's head state sits at; -1 means no bar rendered since the graph was built.
    /// </summary>
    private long _stateFrame = -1;

    public ChannelBarProducer(Song song, Channel channel, int sampleRate, int barFrames)
    {
        ArgumentNullException.ThrowIfNull(song);
        ArgumentNullException.ThrowIfNull(channel);
        if (barFrames <= 0) throw new ArgumentOutOfRangeException(nameof(barFrames));
        this._song = song;
        this._channel = channel;
        this._sampleRate = sampleRate;
        this._barFrames = barFrames;
        this._current = new Slot(barFrames);
        this._next = new Slot(barFrames);
        this.Epoch = ChannelContentHash.Compute(song, channel);
    }

    /// <summary>The hash the slots were validated against.</summary>
    public long Epoch { get; private set; }

    public Slot Current => this._current;
    public Slot Next => this._next;

    public int Misses { get; private set; }
    public int Hits { get; private set; }
    public int Invalidations { get; private set; }

    /// <summary>
    /// Memory budget for remembered states, in bytes.
    /// </summary>
    public long BudgetBytes { get; set; } = 12 * 1024 * 1024;
    public int Remembered => this._ring.Count;
    public long RememberedBytes => this._ringBytes;
    public int Restores { get; private set; }
    public int RestoreMisses { get; private set; }
    public int OverBudget { get; private set; }

    private readonly Dictionary<long, ChannelStateSnapshot> _ring = new();
    private readonly List<long> _ringOrder = new();
    private long _ringBytes = 0;

    /// <summary>
    /// The graph's head state is exactly at this frame.
    /// </summary>
    public bool IsWarmAt(long frame) => this._graph != null && this._stateFrame == frame;

    /// <summary>Re-hash; invalidate buffered bars if the content changed.</summary>
    public bool Refresh()
    {
        var hash = ChannelContentHash.Compute(this._song, this._channel);
        // An unchanged hash keeps buffered bars and remembered states; a change invalidates both
        // slots but leaves remembered states and graph state in place.
        if (hash == this.Epoch) return false;
        this.Epoch = hash;
        this._current.Invalidate();
        this._next.Invalidate();
        this.Invalidations++;
        return true;
    }

    /// <summary>
    /// Produces the bar starting at <paramref name="startFrame"/> into the next slot on
    /// the calling (producer) thread. The graph state advances continuously with the
    /// song position, so reproducing an overwritten bar means restoring a remembered
    /// state; if none is available the graph is left untouched and false is returned.
    /// </summary>
    public bool ProduceNext(long startFrame)
    {
        // Bar-aligned starts keep barIndex exact and match the frame keys Remember stores.
        if (startFrame < 0 || startFrame % this._barFrames != 0)
            throw new ArgumentException("A produced bar must start on a bar line.", nameof(startFrame));
        this.EnsureGraph();
        // A head state at a different frame would render the wrong bar, so it must be restored
        // first; a failed restore returns before BeginBar, leaving the graph and slots untouched.
        // A fresh graph (-1) renders from its initial state without restoring.
        if (this._stateFrame >= 0 && this._stateFrame != startFrame
            && !this.TryRestore(startFrame)) return false;
        var barIndex = (int)(startFrame / this._barFrames);
        var (pattern, clip) = this.At(barIndex);
        this._graph!.BeginBar(barIndex, pattern, clip);
        Array.Clear(this._next.Left);
        Array.Clear(this._next.Right);
        this._graph.RenderSpan(0, this._barFrames, this._next.Left, this._next.Right);
        this._next.StartFrame = startFrame;
        this._next.Epoch = this.Epoch;
        this._next.Complete = true;
        this._stateFrame = startFrame + this._barFrames;
        // The state is captured after rendering, so it is keyed by the frame the next bar starts
        // at; e.g. with 48000-frame bars, producing frame 96000 remembers frame 144000.
        this.Remember(this._stateFrame);
        return true;
    }

    private void Remember(long frame)
    {
        if (this._graph == null || this.BudgetBytes <= 0) return;
        // Keeps _ringOrder free of duplicates, which eviction relies on to subtract each entry's
        // bytes exactly once.
        if (this._ring.ContainsKey(frame)) return;
        var snap = this._graph.CaptureState(frame);
        // A snapshot larger than the whole budget is never stored, so nothing older is evicted to
        // make room for it.
        if (snap.Bytes > this.BudgetBytes) { this.OverBudget++; return; }
        this._ring[frame] = snap;
        this._ringBytes += snap.Bytes;
        this._ringOrder.Add(frame);
        // Drop the OLDEST remembered state (the farthest-back bar), never the
        // newest, and never the state the producer needs next (the last entry).
        while (this._ringBytes > this.BudgetBytes && this._ringOrder.Count > 1)
        {
            var oldest = this._ringOrder[0];
            this._ringOrder.RemoveAt(0);
            if (this._ring.Remove(oldest, out var dropped))
                this._ringBytes -= dropped.Bytes;
        }
    }

    private bool TryRestore(long startFrame)
    {
        if (this._graph == null
            || !this._ring.TryGetValue(startFrame, out var snap)) { this.RestoreMisses++; return false; }
        this._graph.RestoreState(snap);
        this._stateFrame = startFrame;
        this.Restores++;
        return true;
    }

    /// <summary>Forget all remembered states.</summary>
    public void Forget()
    {
        this._ring.Clear();
        this._ringOrder.Clear();
        this._ringBytes = 0;
    }

    /// <summary>
    /// The handoff: if the producer finished exactly this bar (and matches the
    /// current epoch), swap Current/Next so the audio thread reads the bar at
    /// zero cost. Returns false on miss (caller renders synchronously instead).
    /// </summary>
    public bool Advance(long startFrame)
    {
        // All three checks are needed: a bar rendered for another start frame or before a content
        // change must not be played.
        var hit = this._next.Complete
            && this._next.StartFrame == startFrame
            && this._next.Epoch == this.Epoch;
        if (hit)
        {
            (this._current, this._next) = (this._next, this._current);
            this.Hits++;
        }
        else
        {
            // On a miss the caller renders synchronously, so whatever Current held no longer
            // matches the playing bar.
            this._current.Invalidate();
            this.Misses++;
        }
        // The new Next (the old Current after a swap) is cleared so stale audio is never mistaken
        // for a finished bar.
        this._next.Invalidate();
        return hit;
    }

    public void Reset()
    {
        // Dropping the graph makes EnsureGraph build a fresh one; remembered states are forgotten
        // with it and never restored into the new graph.
        this._graph = null;
        this._stateFrame = -1;
        this._current.Invalidate();
        this._next.Invalidate();
        this.Forget();
    }

    private void EnsureGraph()
    {
        if (this._graph != null) return;
        this._graph = new ChannelModuleGraph(this._channel, this._sampleRate, this._barFrames, this._song.ModuleDefinitions, segments: SongTiming.BeatsPerBar(this._song));
        this._stateFrame = -1;
    }

    /// <summary>
    /// The pattern and clip covering the bar. A clip without a pattern yields a null
    /// pattern; no covering clip yields both null.
    /// </summary>
    private (Pattern? Pattern, LoopClip? Clip) At(int bar)
    {
        foreach (var c in this._channel.Clips)
        {
            // A clip length below 1 still covers its starting bar. The first covering clip in list
            // order wins.
            if (bar < c.Bar || bar >= c.Bar + Math.Max(1, c.LengthBars)) continue;
            if (c.PatternId == null) return (null, c);
            var patternId = c.PatternId ?? Guid.Empty;
            // A pattern id with no matching pattern yields a null pattern with the clip still
            // returned.
            return (this._song.Patterns.FirstOrDefault(p => p.Id == patternId), c);
        }
        return (null, null);
    }

    public sealed class Slot
    {
        public Slot(int frames) { this.Frames = frames; this.Left = new short[frames]; this.Right = new short[frames]; }
        public int Frames { get; }
        public short[] Left { get; }
        public short[] Right { get; }
        /// <summary>StartFrame of the bar in this slot (-1 = empty).</summary>
        public long StartFrame { get; internal set; } = -1;
        public long Epoch { get; internal set; }
        public bool Complete { get; internal set; }
        internal void Invalidate() { this.StartFrame = -1; this.Complete = false; }
    }
}
