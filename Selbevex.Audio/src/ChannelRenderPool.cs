using System.Collections.Concurrent;

namespace Selbevex.Audio;

/// <summary>The worker pool channel spans render on: a body run once per slot, all slots done before Run returns.</summary>
public sealed class ChannelRenderPool
{
    private static readonly ConcurrentDictionary<int, ChannelRenderPool> Pools = new();
    private readonly ParallelOptions _options;

    private ChannelRenderPool(int workers) => _options = new ParallelOptions { MaxDegreeOfParallelism = workers };

    /// <summary>The process-wide pool of <paramref name="workers"/> workers.</summary>
    public static ChannelRenderPool Shared(int workers) => Pools.GetOrAdd(Math.Max(1, workers), w => new ChannelRenderPool(w));

    public void Run(Action<int> body, int count) => Parallel.For(0, count, _options, body);
}
