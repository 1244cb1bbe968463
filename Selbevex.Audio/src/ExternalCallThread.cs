namespace Selbevex.Audio;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

/// <summary>
/// A foreign library's one consistent thread: calls to it are served in order on it, and
/// a call that stops responding doesn't take its caller with it - the queued work drops to
/// a fresh thread and the path carries on.
///
/// Library-agnostic by contract: no MoonSharp anywhere, so a second binding that needs the
/// same discipline (a native DSP engine, a third userscript runtime) shares this instead of
/// re-deriving it. Handlers, builtins and finalizers stay in the library's own home, wired
/// inside the closures given here.
/// </summary>
public sealed class ExternalCallThread
{
    private readonly string _name;
    private readonly Action<WaitHandle>? _idle;      // how an empty queue waits - a script runtime's host_thread
    private readonly Action<Thread>? _configure;     // stack size etc., for whoever called
    private Worker _worker;

    /// <summary>
    /// How long a call waits for the thread before continuing without it - a budget per
    /// call: a call that is running is measured from when it started. Ten seconds: past
    /// a healthy callback's own length (a long file load, a scan), short enough that a
    /// hanging one doesn't hold the caller either.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The labels of callbacks found hung (see TryInvoke): calls under them are refused from
    /// then on. Per callback rather than a flag, so one handler breaking doesn't hide another.
    /// </summary>
    private readonly HashSet<string> _hung = new(StringComparer.Ordinal);

    /// <summary>
    /// Both the worker swap and the hung set change during a timeout and must be seen together by
    /// every caller.
    /// </summary>
    private readonly object _sync = new();          // the worker field and _hung, against callers on two threads

    /// <param name="idle">How an empty queue waits on the worker - a runtime's host_thread, which sleeps until its queue fills or the library finishes first.</param>
    public ExternalCallThread(string name, Action<WaitHandle>? idle = null, Action<Thread>? configure = null)
    {
        _name = name;
        _idle = idle;
        _configure = configure;
        _worker = StartWorker();
    }

    /// <summary>Raised once when a callback is found hung, with its label.</summary>
    public event Action<string>? Hung;

    /// <summary>How many times the thread has been replaced after a hang - a hang is an error.</summary>
    public int Replacements { get; private set; }

    /// <summary>
    /// The running worker's managed thread id.
    /// </summary>
    public int ManagedThreadId
    {
        get { lock (_sync) { return _worker.Thread.ManagedThreadId; } }
    }

    /// <summary>Whether the caller is the library's thread - calls already there run inline rather than dispatch.</summary>
    public bool IsCurrent
    {
        get { lock (_sync) { return ReferenceEquals(Thread.CurrentThread, _worker.Thread); } }
    }

    public bool HasHung(string label)
    {
        lock (_sync) { return _hung.Contains(label); }
    }

    /// <summary>
    /// Dispatch-and-wait against the library's thread. A call refuses before dispatching
    /// if its callback is known broken (hung), so its failure answers like any other
    /// callback's; a call that hangs is given up and its thread replaced.
    /// </summary>
    /// <param name="label">The hang finding's name: it names the callback wired at dispatch time, not a binding method - a runtime's native binder and its handler chain both funnel here.</param>
    /// <param name="call">Runs on the thread. A result that arrives after the budget is spent goes to orphan - a value that owned one can't let go - and is discarded when orphan is null.</param>
    /// <param name="timeout">One call's own budget in place of Timeout - a host that waits on the caller's own answer (a dialog) has a clock the library's length bound doesn't reach.</param>
    /// <returns>Whether the call ran.</returns>
    public bool TryInvoke<T>(string label, Func<T> call, out T result, Action<T>? orphan = null, TimeSpan? timeout = null)
    {
        ArgumentNullException.ThrowIfNull(call);
        var wait = timeout ?? Timeout;
        result = default!;
        var item = new Item<T>(label, call, orphan) { Budget = wait };
        bool inline;
        lock (_sync)
        {
            // A hung label is refused before enqueueing, so its callers never queue behind the
            // stuck call again.
            if (_hung.Contains(label)) { return false; }
            // A caller already on the worker runs the call inline, because enqueueing and waiting
            // on itself would never finish.
            inline = ReferenceEquals(Thread.CurrentThread, _worker.Thread);
            if (!inline) { _worker.Enqueue(item); }
        }
        if (inline)     // already the library's thread: dispatching and waiting there would deadlock
        {
            result = call();
            return true;
        }
        // Each wait gets the full budget again. A running call is judged by its own start time,
        // and a queued one by the blocker's.
        var remaining = wait;     // the call's budget, spent across however many workers it passes through
        while (true)
        {
            if (item.Done.Wait(remaining))
            {
                item.Failure?.Throw();    // the failure got the worker's stack
                result = item.Result;
                return true;
            }
            remaining = wait;
            string? stuck = null;
            bool givenUp = false;
            lock (_sync)
            {
                // The call may have finished between the timed-out wait and taking the lock, so
                // its result is collected on the next pass.
                if (item.Done.IsSet) { continue; }
                if (item.State == ItemState.Running)
                {
                    var ran = item.RunningFor;      // its clock: Timeout for this one, not an accumulated wait
                    if (ran < wait) { remaining = wait - ran; continue; }   // not this one's hang
                    // Losing the exchange means Execute has already moved to Done, so Done is
                    // about to be set and the result is valid.
                    if (!item.TryGiveUp()) { continue; }   // finished at the deadline, raced: its result is here
                    stuck = label;                  // its caller makes the noise, once
                    givenUp = true;
                }
                else if (item.State == ItemState.Queued)
                {
                    // The call is still queued behind another job, so that job's label is the one
                    // marked hung, and this caller keeps waiting on the fresh worker.
                    stuck = _worker.StuckOn(wait, _name);    // not started here: the job holding it may be the hang's cause
                }
                if (stuck != null)
                {
                    _hung.Add(stuck);
                    Abandon();              // the one rule: start a fresh thread, queued work waits on that
                }
            }
            if (stuck != null)
            {
                Console.WriteLine($"[{_name}] stopped responding and was abandoned with its thread: {stuck}");
                Hung?.Invoke(stuck);        // once per callback
                // A queued call that moved to the fresh worker loops again. Only the call that was
                // itself given up returns false.
                if (givenUp) { break; }
                // otherwise the blocker timed out first and that call finished: start over against the fresh thread
            }
        }
        return false;
    }

    /// <summary>
    /// Fire-and-continue: no waiting. For the library notifying the host without waiting,
    /// and for finalizers on the library's thread that outlive any calling thread. Never
    /// refused for a known break: its body can call back.
    /// </summary>
    /// <param name="call">Raising events at the host is the library's one reason to reach the host thread too.</param>
    public void Post(string label, Action call)
    {
        ArgumentNullException.ThrowIfNull(call);
        lock (_sync)
        {
            // Exceptions are swallowed so that a posted body can never fault the worker. Posts are
            // never refused, even under a hung label.
            _worker.Enqueue(new Item<bool>(label, () => { try { call(); } catch { } return true; }, null));
        }
    }

    /// <summary>
    /// The one recovery: the stuck call hangs the thread, so a fresh thread takes over the
    /// queue while the old one is left to its stuck call. Under the _sync lock.
    /// </summary>
    private void Abandon()
    {
        var old = _worker;
        // The flag is checked between jobs, so the old thread exits only if its stuck call ever
        // returns.
        old.Abandoned = true;       // its loop ends once its current call returns
        _worker = StartWorker();
        Replacements++;
        // Pending items move in order to the new worker, and their waiters keep the same Item
        // objects.
        while (old.Queue.TryDequeue(out var item)) { _worker.Enqueue(item); }   // whoever waits on these follows along
    }
    private Worker StartWorker()
    {
        var w = new Worker(_idle);
        // Replacement threads are numbered from 2 onward, so their names stay distinct in a
        // debugger.
        var thread = new Thread(w.Run) { IsBackground = true, Name = Replacements == 0 ? _name : $"{_name} ({Replacements + 1})" };
        _configure?.Invoke(thread);
        w.Thread = thread;
        thread.Start();
        return w;
    }

    /// <summary>A job's outcome: awaited while its caller waits out the budget, checked against whoever breaks it at the deadline - only the starter's transitions count.</summary>
    private enum ItemState { Queued, Running, Done, GivenUp }

    /// <summary>
    /// The one thread: serves calls in order until abandoned. The queue is lock-free
    /// (ConcurrentQueue); the wait is the caller's handle when the library has a thread of
    /// its own (host_thread), else an AutoResetEvent that enqueue sets, with a timed 50 ms
    /// wait when empty - a signal landing in one of those timeouts can't be lost.
    /// </summary>
    private sealed class Worker
    {
        private readonly Action<WaitHandle>? _idle;
        private readonly AutoResetEvent _wake = new(false);
        public readonly ConcurrentQueue<IItem> Queue = new();
        private long _since = Stopwatch.GetTimestamp();   // when the current job entered - or the wait began, between
        private IItem? _running;                // the job on it now: its label names the call that stuck
        public Thread Thread = null!;
        public volatile bool Abandoned;
        public Worker(Action<WaitHandle>? idle) => _idle = idle;

        public void Enqueue(IItem item)
        {
            Queue.Enqueue(item);
            _wake.Set();
        }

        /// <summary>
        /// The job stuck past the budget - whatever holds up later calls is the problem,
        /// even one of their own - null while everything has just accepted work. Under
        /// the host's _sync lock, like Abandon.
        /// </summary>
        public string? StuckOn(TimeSpan limit, string name)
        {
            // _since marks either the current job's start or the start of an idle wait, so an idle
            // worker is never reported while it waits.
            var running = Volatile.Read(ref _running);
            // A running job with a longer budget of its own is judged by that budget.
            if (running?.Budget is TimeSpan own && own > limit) { limit = own; }
            if (Stopwatch.GetElapsedTime(Volatile.Read(ref _since)) < limit) { return null; }
            // No running job with an elapsed budget means the worker is stuck outside any call.
            // That case is reported under the thread name.
            return running?.Label ?? name + " (between calls)";
        }

        public void Run()
        {
            while (!Abandoned)
            {
                if (Queue.TryDequeue(out var item))
                {
                    Volatile.Write(ref _since, Stopwatch.GetTimestamp());
                    Volatile.Write(ref _running, item);
                    item.Execute();
                    Volatile.Write(ref _running, null);
                    continue;
                }
                if (Abandoned) { break; }
                // The idle clock restarts here, so time spent in the wait never counts against the
                // next job.
                Volatile.Write(ref _since, Stopwatch.GetTimestamp());   // waiting is not stuck, whatever the job said
                if (_idle != null) { _idle(_wake); }        // the library's own wait: its handle serves it now too
                else { _wake.WaitOne(50); }
            }
        }
    }

    private interface IItem
    {
        string Label { get; }
        TimeSpan? Budget { get; }
        void Execute();
    }

    /// <summary>
    /// One unit of work: moves on with the queue to a fresh worker when its worker is abandoned.
    /// </summary>
    private sealed class Item<T>(string label, Func<T> call, Action<T>? orphan) : IItem
    {
        private readonly Func<T> _call = call;
        private readonly Action<T>? _orphan = orphan;
        private int _state;                     // Running to Done or to GivenUp: only that atomic transition decides who answers
        private long _startedAt;       // the run's own stopwatch mark: a hang is measured from when this job started, not from when its caller began waiting on an earlier one
        public ManualResetEventSlim Done { get; } = new();
        public string Label { get; } = label;
        public TimeSpan? Budget { get; set; }
        public T Result { get; private set; } = default!;
        public ExceptionDispatchInfo? Failure { get; private set; }

        public ItemState State => (ItemState)Volatile.Read(ref _state);
        public TimeSpan RunningFor
        {
            // A zero mark means the job has not started yet, so it reports no running time.
            get { long at = Volatile.Read(ref _startedAt); return at == 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(at); }
        }
        public bool TryGiveUp() => Interlocked.CompareExchange(ref _state, (int)ItemState.GivenUp, (int)ItemState.Running) == (int)ItemState.Running;
        public void Execute()
        {
            Volatile.Write(ref _startedAt, Stopwatch.GetTimestamp());
            Interlocked.Exchange(ref _state, (int)ItemState.Running);
            T value = default!;
            try { Result = value = _call(); }
            catch (Exception ex) { Failure = ExceptionDispatchInfo.Capture(ex); }
            // Only the side that wins the state exchange answers. When the caller gave up first, a
            // successful result goes to orphan instead of being returned.
            if (Interlocked.CompareExchange(ref _state, (int)ItemState.Done, (int)ItemState.Running) == (int)ItemState.GivenUp
                && Failure == null && _orphan != null)
            {
                try { _orphan(value); } catch { }
            }
            // Done is set even after a give-up, so a caller that re-checks under the lock is never
            // left waiting.
            Done.Set();
        }
    }
}
