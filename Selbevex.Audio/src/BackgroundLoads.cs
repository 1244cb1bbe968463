namespace Selbevex.Audio;

/// <summary>
/// A single background queue for heavy off-mixer loads — #440. ONE worker at below-normal
/// priority, ≤ <see cref="MaxPending"/> queued keys, a duplicate request while a key is
/// pending or running is a no-op, and a work item that could not make progress
/// (<c>false</c>) is cooled down for <see cref="RetryAfterEmptyMs"/> before a new request
/// may restart it. Pending items are served newest first.
/// </summary>
public static class BackgroundLoads
{
    /// <summary>Queue bound — past it the oldest pending key is dropped (its work never
    /// runs).</summary>
    public const int MaxPending = 64;
    /// <summary>A work item returning false is cooled down this long before a new
    /// request may restart it (milliseconds).</summary>
    public const int RetryAfterEmptyMs = 250;

    /// <summary>
    /// One unit of background work: an owner, an item GUID and an id.
    /// </summary>
    internal readonly record struct Key(object Owner, Guid Item, long Id);

    private static readonly object QueueGate = new();
    private static readonly List<(Key Key, Func<bool> Work)> Pending = new();
    private static readonly Dictionary<Key, long> RetryAt = new();
    private static readonly HashSet<Key> Running = new();
    private static Thread? _worker;

    /// <summary>
    /// Queues <paramref name="work"/> (a true return means progress was made, a false
    /// return cools the key down before its next startable request). A pending or
    /// running key is left alone (<c>true</c>); a key inside its retry pause is refused
    /// (<c>false</c>).
    /// </summary>
    internal static bool Request(Key key, Func<bool> work)
    {
        lock (QueueGate)
        {
            // A key already running is reported accepted without queuing a second copy; the
            // running work is expected to cover it.
            if (Running.Contains(key)) return true;
            for (var i = 0; i < Pending.Count; i++)
                if (Pending[i].Key.Equals(key)) return true;
            if (RetryAt.TryGetValue(key, out var retryAt))
            {
                // During the cool-down the request is refused; once it has passed, the pause entry
                // is dropped and the key queues normally.
                if (Environment.TickCount64 < retryAt) return false;
                RetryAt.Remove(key);
            }
            if (Pending.Count >= MaxPending)
                Pending.RemoveAt(0);
            Pending.Add((key, work));
            // The worker is started lazily and only once; it never exits, so one thread serves the
            // process.
            if (_worker is null)
            {
                _worker = new Thread(WorkLoop) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "Heavy loads (#440)" };
                _worker.Start();
            }
            // PulseAll wakes both the worker and any WaitForIdle caller sharing this monitor.
            Monitor.PulseAll(QueueGate);
            return true;
        }
    }

    /// <summary>Pending keys (running work excluded) — test observation.</summary>
    public static int PendingCount
    {
        get
        {
            lock (QueueGate) return Pending.Count;
        }
    }

    /// <summary>Heavy loads counted on the CURRENT thread.</summary>
    [ThreadStatic] private static int _heavyLoadsOnThisThread;
    /// <summary>Heavy loads counted by this thread.</summary>
    public static int HeavyLoadsOnThisThread => _heavyLoadsOnThisThread;
    /// <summary>Counts one heavy load on the current thread — observation only.</summary>
    internal static void CountHeavyLoad() => _heavyLoadsOnThisThread++;

    /// <summary>Bank reset: a new project's content must be requestable at once,
    /// not after the previous project's retry cool-downs.</summary>
    public static void ForgetRetryPauses()
    {
        lock (QueueGate) RetryAt.Clear();
    }

    /// <summary>
    /// Blocks until every queued and running key has finished, or the timeout
    /// elapses (returns false).
    /// </summary>
    public static bool WaitForIdle(TimeSpan timeout)
    {
        // A timeout in milliseconds becomes an absolute deadline so repeated wakeups do not extend
        // the wait.
        var budget = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        lock (QueueGate)
        {
            while (Pending.Count > 0 || Running.Count > 0)
            {
                var remaining = budget - Environment.TickCount64;
                if (remaining <= 0) return false;
                Monitor.Wait(QueueGate, (int)Math.Min(remaining, int.MaxValue));
            }
        }
        return true;
    }

    private static void WorkLoop()
    {
        while (true)
        {
            (Key Key, Func<bool> Work) item;
            lock (QueueGate)
            {
                while (Pending.Count == 0) Monitor.Wait(QueueGate);
                // Taking the last entry serves the newest request first, so under load the oldest
                // requests wait and are the first dropped.
                item = Pending[^1]; // newest first
                Pending.RemoveAt(Pending.Count - 1);
                // The key moves to Running inside the same lock so a duplicate request sees it
                // during the work.
                Running.Add(item.Key);
            }
            // An exception leaves done false, so a failing item is cooled down like one that made
            // no progress.
            var done = false;
            try { done = item.Work(); }
            catch (Exception e) { Console.WriteLine("[loads] background load failed: " + e.Message); }
            finally
            {
                lock (QueueGate)
                {
                    Running.Remove(item.Key);
                    // The pause is set before the pulse so a waiter woken here already sees the
                    // key's cool-down.
                    if (!done) RetryAt[item.Key] = Environment.TickCount64 + RetryAfterEmptyMs;
                    Monitor.PulseAll(QueueGate);
                }
            }
        }
    }
}
