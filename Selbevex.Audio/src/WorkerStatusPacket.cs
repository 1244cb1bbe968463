namespace Selbevex.Audio;

/// <summary>
/// A worker's answer to a query set (see <see cref="WorkerQueryTable"/>): the version of the set it
/// answers, three floats per key in set order (present, a, b) and one window per tap query.
/// </summary>
public sealed class WorkerStatusPacket
{
    public int QueryVersion { get; init; }
    public float[] Values { get; init; } = [];
    public float[] Taps { get; init; } = [];
}
