using System;
using System.Collections.Generic;
using System.Threading;

namespace Selbevex.Audio;

#nullable disable

/// <summary>
/// The engine's side of the external-module seam. An out-of-process host, such
/// as one that loads VST3 plug-ins, implements this and publishes itself at
/// startup. The engine never references a host implementation. With no host
/// registered, no external modules are loaded.
///
/// A host also answers the question "does this id belong to me?"
/// (<see cref="TypeIdPrefix"/>). That way the id format stays with the host.
/// </summary>
public interface IExternalModuleHost
{
    /// <summary>The type-id prefix this host serves (for example <c>"vst3"</c>).</summary>
    string TypeIdPrefix { get; }

    /// <summary>A description of why an owned id cannot be instantiated on this
    /// machine. It is <c>null</c> when there is no failure to report, or when the
    /// id is not this host's to describe.</summary>
    public string FailureReason(string moduleTypeId, Guid instanceId) => null;

    /// <summary>The descriptor for an owned id, or <c>null</c> when the host does
    /// not own it.</summary>
    ModuleDescriptor Describe(string moduleTypeId);

    /// <summary>Every type id the host can currently instantiate. The list is
    /// empty when none are available.</summary>
    IReadOnlyList<string> Available();

    /// <summary>
    /// Instantiate an owned id's plug-in into a live node.
    /// </summary>
    IExternalModuleNode Create(
        string moduleTypeId, Guid instanceId, object owner,
        double sampleRate, int maxBlockFrames,
        byte[] state);
}

/// <summary>
/// The global registration point for the external-module host. The host package
/// sets it once at startup.
///
/// It also carries the host's problem reports and the set of threads whose
/// plug-in hung.
/// </summary>
public static class ExternalModules
{
    /// <summary>Type-id prefix reserved for out-of-process modules.</summary>
    public const string ReservedTypeIdPrefix = "vst3.";

    /// <summary>The registered external-module host, or <c>null</c> when none is
    /// registered. It is meant to be set once, at startup.</summary>
    public static IExternalModuleHost Host { get; set; }

    // Problem reports queued by the host, taken one at a time by the engine.
    private static readonly System.Collections.Concurrent.ConcurrentQueue<string> Problems = new();

    /// <summary>Queue a problem report from the host. Null or empty messages are
    /// ignored.</summary>
    public static void ReportProblem(string message)
    {
        // Dropping null and empty here means a dequeued report always has text to show.
        if (!string.IsNullOrEmpty(message)) Problems.Enqueue(message);
    }

    /// <summary>
    /// Dequeue one problem report and return whether there was one waiting.
    /// </summary>
    public static bool TryTakeProblem(out string message)
    {
        // On an empty queue the out value is "" rather than null, so a caller that ignores the
        // return value still gets a string.
        if (Problems.TryDequeue(out var m)) { message = m; return true; }
        message = "";
        return false;
    }

    // Managed thread ids whose plug-in hung and was abandoned. The count is kept
    // alongside the set so that the common case, where nothing is stuck, costs one
    // volatile read instead of a dictionary lookup.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, byte> StuckThreads = new();
    /// <summary>
    /// Changed only through Interlocked and read with Volatile.Read, so a reader on another thread
    /// sees the current count.
    /// </summary>
    private static int _stuckCount;

    /// <summary>
    /// Mark a thread as one a plug-in hung on.
    /// </summary>
    public static void MarkThreadStuck(int managedThreadId)
    {
        // The count only moves when TryAdd inserts, so marking the same thread twice leaves it at
        // one entry and one count.
        if (StuckThreads.TryAdd(managedThreadId, 0)) Interlocked.Increment(ref _stuckCount);
    }

    /// <summary>Remove a thread from the stuck set.</summary>
    public static void ClearThreadStuck(int managedThreadId)
    {
        // Decrements only when an entry was really removed, so clearing an unmarked thread cannot
        // push the count below the set size.
        if (StuckThreads.TryRemove(managedThreadId, out _)) Interlocked.Decrement(ref _stuckCount);
    }

    /// <summary>True for a thread that has been marked stuck. Always
    /// <c>false</c> for thread id <c>0</c>.</summary>
    public static bool IsThreadStuck(int managedThreadId)
        => managedThreadId != 0 && Volatile.Read(ref _stuckCount) > 0
           && StuckThreads.ContainsKey(managedThreadId);

    /// <summary>True when a host is registered and the id starts with its prefix.</summary>
    public static bool Owns(string moduleTypeId)
        => Host != null && moduleTypeId != null
           && moduleTypeId.StartsWith(Host.TypeIdPrefix, StringComparison.Ordinal);
}
