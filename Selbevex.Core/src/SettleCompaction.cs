namespace Selbevex.Core;

/// <summary>
/// When the page may run a compacting collection: once a song load, a render or an allocation burst has
/// settled, or a bounce renderer has been released, with no audio playing, no recent input, and not too
/// soon after the last one.
///
/// An allocation rate of eight megabytes a second or more, sampled over at least a second, counts as work
/// going on.
/// </summary>
public sealed class SettleCompaction
{
    /// <summary>No input for this long.</summary>
    public static readonly TimeSpan InputQuiet = TimeSpan.FromSeconds(2);

    /// <summary>No work at all for this long after the last load or render ended.</summary>
    public static readonly TimeSpan WorkQuiet = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The least time between two compactions.
    /// </summary>
    public static readonly TimeSpan MinSpacing = TimeSpan.FromSeconds(30);

    /// <summary>How much must have been allocated since the last compaction before a collection armed only
    /// by a re-render burst fires.</summary>
    public const long RenderBurstBytes = 32L * 1048576;

    /// <summary>An allocation rate at or above this counts as work going on.</summary>
    public const long BurstBytesPerSecond = 8L * 1048576;

    private TimeSpan? workEndedAt;
    private bool loadInBurst;
    private int lastBounceReleases;
    private TimeSpan? lastCompaction;
    private long allocatedAtLastCompaction;
    private bool wasBusy = true; // first sight of an idle page can still arm
    private bool armNeedsAllocation;
    private bool allocInBurst;

    // Allocation is sampled over windows of at least a second.
    private TimeSpan? sampleAt;
    private long sampleBytes;
    private bool allocating;

    /// <summary>Why a collection is armed, or null when none is.</summary>
    public string Armed { get; private set; } = "startup";

    public int Count { get; private set; }

    /// <summary>
    /// Returns the reason to compact now, clearing the arming, or null. A null from the waiting
    /// checks leaves the arming in place for a later tick.
    /// </summary>
    public string Tick(in Frame frame)
    {
        // The first frame only sets the baseline, so allocating stays false until a full second
        // has been sampled.
        if (sampleAt is null)
        {
            sampleAt = frame.Now;
            sampleBytes = frame.AllocatedBytes;
        }
        else if (frame.Now - sampleAt.Value >= TimeSpan.FromSeconds(1))
        {
            var seconds = (frame.Now - sampleAt.Value).TotalSeconds;
            // 20 MiB over 2.5 s is 8 MiB/s, which counts. The verdict holds until the next window
            // closes.
            allocating = (frame.AllocatedBytes - sampleBytes) / seconds >= BurstBytesPerSecond;
            sampleAt = frame.Now;
            sampleBytes = frame.AllocatedBytes;
        }

        var busy = frame.SongLoading || frame.Rendering || allocating;
        if (busy)
        {
            // These flags remember across the whole busy stretch what kind of work it was.
            loadInBurst |= frame.SongLoading;
            allocInBurst |= allocating;
            workEndedAt = null;
        }
        else if (wasBusy)
        {
            // Arms only on the busy-to-idle edge. A load outranks an allocation burst, and only a
            // plain render waits on allocation.
            workEndedAt = frame.Now;
            Arm(loadInBurst ? "song opened" : allocInBurst ? "allocation burst" : "re-render burst",
                needsAllocation: !loadInBurst && !allocInBurst);
            loadInBurst = false;
            allocInBurst = false;
        }
        wasBusy = busy;

        // Any increase arms, however many releases happened since the last tick.
        if (frame.BounceReleases > lastBounceReleases)
        {
            Arm("bounce renderer released", needsAllocation: false);
        }
        lastBounceReleases = frame.BounceReleases;

        if (Armed is null || busy || frame.AudioActive) return null;
        if (workEndedAt is { } ended && frame.Now - ended < WorkQuiet) return null;
        if (frame.SinceInput < InputQuiet) return null;
        if (lastCompaction is { } last && frame.Now - last < MinSpacing) return null;
        var fire = Armed;
        var needsAllocation = armNeedsAllocation;
        // Cleared before the allocation check, so a dropped re-render arming is not retried.
        Armed = null;
        armNeedsAllocation = false;
        // A collection armed only by a re-render burst is dropped unless enough has been allocated since
        // the last one.
        if (needsAllocation && frame.AllocatedBytes - allocatedAtLastCompaction < RenderBurstBytes) return null;
        Count++;
        lastCompaction = frame.Now;
        return fire;
    }

    /// <summary>
    /// Sets the baseline that RenderBurstBytes is measured from.
    /// </summary>
    public void Collected(long allocatedBytes) => allocatedAtLastCompaction = allocatedBytes;

    private void Arm(string reason, bool needsAllocation)
    {
        // The first arming keeps its reason; a later one replaces it only under the rule below.
        if (Armed is null)
        {
            Armed = reason;
            armNeedsAllocation = needsAllocation;
            return;
        }
        // An arming that does not wait on allocation takes the place of one that does.
        if (armNeedsAllocation && !needsAllocation)
        {
            Armed = reason;
            armNeedsAllocation = false;
        }
    }

    /// <summary>What the page reports at a tick.</summary>
    public readonly record struct Frame(TimeSpan Now, bool SongLoading, bool Rendering, bool AudioActive,
        TimeSpan SinceInput, int BounceReleases, long AllocatedBytes);
}
