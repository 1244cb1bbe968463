/*
 * A provider probes GPU support and creates disposable contexts that name their device.
 */
namespace Selbevex.Audio;

public interface IGpuDspContext : IDisposable
{
    string DeviceName { get; }
}

public interface IGpuDspProvider
{
    GpuDspSupport Probe();
    IGpuDspContext CreateContext();
}
