namespace Selbevex.Audio;

/// <summary>
/// What a GPU DSP probe found: whether the path can run here and, when it cannot, why.
/// </summary>
public sealed record GpuDspSupport(bool Supported, string Reason)
{
    public static GpuDspSupport No(string reason) => new(false, reason);

    public override string ToString() => Supported ? "supported" : "off (" + Reason + ")";
}
