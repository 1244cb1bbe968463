namespace Selbevex.Audio;

/// <summary>
/// One key of a worker query set read apart: <c>kind:id</c>, the kind named as a
/// <see cref="WorkerQueryKind"/> (any case); a key with no known kind is <see cref="WorkerQueryKind.Unknown"/>.
/// </summary>
public readonly record struct WorkerQuerySet(WorkerQueryKind Kind, string Id)
{
    public static WorkerQuerySet Parse(string key)
    {
        int colon = key.IndexOf(':');
        var kind = colon > 0 && Enum.TryParse<WorkerQueryKind>(key.AsSpan(0, colon), ignoreCase: true, out var k) && Enum.IsDefined(k)
            ? k : WorkerQueryKind.Unknown;
        return new WorkerQuerySet(kind, colon >= 0 ? key[(colon + 1)..] : key);
    }
}
