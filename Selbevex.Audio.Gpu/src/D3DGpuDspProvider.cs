using System;

namespace Selbevex.Audio.Gpu;

/// <summary>
/// The Direct3D 11 provider the host hands to <see cref="GpuDsp"/>: the probe builds an offline STFT context
/// (device and shaders) and says why it could not; each context is a <see cref="D3DOfflineBackend"/>.
/// </summary>
public sealed class D3DGpuDspProvider : IGpuDspProvider
{
    public GpuDspSupport Probe()
    {
        try
        {
            using var stft = new D3DOfflineStft(2048, 256);
            return new GpuDspSupport(true, stft.AdapterName);
        }
        // The reason is one line: the loader's message for a missing library goes on for several.
        catch (Exception ex)
        {
            return GpuDspSupport.No($"Direct3D 11 probe failed: {ex.GetType().Name}: {ex.Message.Split([". ", "\n"], StringSplitOptions.None)[0]}");
        }
    }

    public IGpuDspContext CreateContext() => new D3DOfflineBackend();
}
