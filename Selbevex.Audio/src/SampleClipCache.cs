using System.Collections.Concurrent;

namespace Selbevex.Audio;

/// <summary>
/// Rendered laps of sample clips (a region stretched and pitched to one pass of the clip), keyed by everything
/// the render depends on, so clips and bars playing the same lap share it. Laps queued for the background
/// render there; <see cref="DrainAsync"/> waits for them.
/// </summary>
public sealed class SampleClipCache
{
    private readonly ConcurrentDictionary<SampleClipCacheKey, ClipLap> _laps = new();
    private readonly ConcurrentDictionary<SampleClipCacheKey, Task> _pending = new();

    public bool TryGet(SampleClipCacheKey key, out ClipLap lap) => _laps.TryGetValue(key, out lap!);

    /// <summary>The lap, rendered now when it is not held.</summary>
    public ClipLap GetOrRender(SampleClipCacheKey key, Func<ClipLap> render) => _laps.GetOrAdd(key, _ => render());

    /// <summary>Renders the lap in the background unless it is held or already on its way.</summary>
    public void Queue(SampleClipCacheKey key, Func<ClipLap> render)
    {
        if (_laps.ContainsKey(key)) return;
        var task = new Task(() => _laps.TryAdd(key, render()));
        if (_pending.TryAdd(key, task)) task.Start();
    }

    /// <summary>Completes when every lap queued so far is held.</summary>
    public async Task DrainAsync(CancellationToken cancellationToken = default)
    {
        foreach (var (key, task) in _pending)
        {
            await task.WaitAsync(cancellationToken).ConfigureAwait(false);
            _pending.TryRemove(key, out _);
        }
    }
}
