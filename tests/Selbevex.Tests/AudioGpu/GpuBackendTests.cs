using Selbevex.Audio;
using Selbevex.Audio.Gpu;

namespace Selbevex.Tests.AudioGpu;

public class GpuBackendTests
{
    /// <summary>
    /// Direct3D 11 is not on this machine: the backend's render fails with the platform's error and tears its
    /// context down (a second render fails the same way), and GpuDsp with no provider reports no support, so
    /// a source asking for a context stays on the CPU path.
    /// </summary>
    [Fact]
    public async Task Without_Direct3D_the_backend_fails_cleanly_and_sources_stay_on_the_cpu_path()
    {
        var batch = new OfflineStftBatch
        {
            Window = new float[2048], Source = new float[4096], Streams = 1, Frames = 8, SourceStride = 4096, AnalysisHop = 256, OutputLength = 2048,
        };
        using var backend = new D3DOfflineBackend();
        var first = await Assert.ThrowsAnyAsync<Exception>(() => backend.RenderAsync(batch, CancellationToken.None));
        var second = await Assert.ThrowsAnyAsync<Exception>(() => backend.RenderAsync(batch, CancellationToken.None));
        Assert.Equal(first.GetType(), second.GetType());
        Assert.IsNotType<NullReferenceException>(first);

        GpuDsp.ResetForTests();
        GpuDsp.PreferenceEnabled = true;
        Assert.False(GpuDsp.Support.Supported);
        Assert.False(GpuDsp.TryGetContext(out var context));
        Assert.Null(context);
        GpuDsp.ResetForTests();
    }
}
