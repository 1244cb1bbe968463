namespace Selbevex.Audio;

/// <summary>
/// The switch for rendering independent channels of a span on the worker pool, its worker count, and how
/// spans and channel spans were rendered.
/// </summary>
public static class ParallelChannels
{
    public static bool Enabled { get; set; } = true;

    public static long SpansParallel, SpansSerial, ChannelSpansParallel, ChannelSpansSerial;

    /// <summary>One worker per core beside the audio thread, at least one and at most eight.</summary>
    public static int ResolveWorkers() => Math.Clamp(Environment.ProcessorCount - 1, 1, 8);
}
