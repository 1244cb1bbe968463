namespace Selbevex.Audio;

// The offline STFT executor seam.
public interface IOfflineStftBackend
{
    // True ⇒ `RenderAsync` completes without suspending, so it may run inline.
    bool CanRunSynchronously { get; }

    // Renders the batch. Cancellation discards: the caller owns the result.
    Task<float[]> RenderAsync(OfflineStftBatch batch, CancellationToken cancellationToken);
}
