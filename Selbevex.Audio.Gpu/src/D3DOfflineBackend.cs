/*
 * Runs offline STFT batches on one lazily created Direct3D 11 context, with every render and
 * disposal serialised through a single lock. RenderAsync moves the blocking render onto the thread
 * pool. The window is uploaded again only when a batch brings different values. Any exception
 * discards the context, so the next render starts from a fresh device.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Selbevex.Audio.Gpu;

public sealed class D3DOfflineBackend : IGpuDspContext, IOfflineStftBackend
{
    private readonly object gate = new();
    private D3DOfflineStft? context;
    /// <summary>
    /// Copy of the window last uploaded to the context; null forces an upload on the next render.
    /// </summary>
    private float[]? window;

    public string DeviceName => "Direct3D 11";

    public bool CanRunSynchronously => true;

    public Task<float[]> RenderAsync(OfflineStftBatch batch, CancellationToken cancellationToken)
        => Task.Run(() => Render(batch, cancellationToken), cancellationToken);

    private float[] Render(OfflineStftBatch batch, CancellationToken cancellationToken)
    {
        lock (this.gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (this.context == null) { this.context = new D3DOfflineStft(2048, 256); this.window = null; }
                if (this.window == null || !this.window.AsSpan().SequenceEqual(batch.Window))
                {
                    this.context.SetWindow(batch.Window);
                    this.window = (float[])batch.Window.Clone();
                }
                // The synthesis hop is fixed at 128, and OutputLength is passed as both stride and
                // length, so stream outputs sit back to back in the array.
                this.context.Configure(batch.Streams, batch.Frames, batch.SourceStride,
                                       batch.AnalysisHop, 128, batch.OutputLength, batch.OutputLength);
                // Checked multiplication turns an overflowing size into an OverflowException,
                // which the catch below also handles by tearing the context down.
                var output = new float[checked(batch.Streams * batch.OutputLength)];
                this.context.Run(batch.Source, output);
                cancellationToken.ThrowIfCancellationRequested();
                return output;
            }
            catch
            {
                // Cancellation and GPU errors both drop the context and the cached window, so the
                // next call builds a new context and uploads the window again.
                this.context?.Dispose();
                this.context = null;
                this.window = null;
                throw;
            }
        }
    }

    public void Dispose()
    {
        lock (this.gate) { this.context?.Dispose(); this.context = null; this.window = null; }
    }
}
