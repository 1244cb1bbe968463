namespace Selbevex.Audio;

// Optional profiling seam. Empty by default so normal builds pay nothing; a measurement build may set
// the delegates (to a trace sink) and mark an offline-render thread, leaving no checked-in profiling code.
public static class AudioProbe
{
    /// <summary>
    /// Null unless a measurement build sets it, so every call site must tolerate null and cost
    /// nothing then.
    /// </summary>
    public static Action<string>? Begin;
    public static Action<string>? End;

    // Marked by an offline-render thread so Begin/End may record; the realtime device callback never is.
    [ThreadStatic] public static bool OfflineThread;
}
