namespace Selbevex.Audio;

/// <summary>The bytes a set of PCM buffers holds, stored and raw, each buffer counted once.</summary>
internal struct HeldTally
{
    public HashSet<PcmBuffer> seen;
    public long held;
    public long raw;

    public HeldTally() => seen = new HashSet<PcmBuffer>();
}
