namespace Selbevex.Audio;

/// <summary>
/// A sample's 16-bit audio as the sample editor works on it. Mono audio holds one array as both
/// channels (a null right channel means the same).
/// </summary>
public sealed class SampleAudio
{
    public SampleAudio(short[] left, short[]? right, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(left);
        Left = left;
        Right = right ?? left;
        if (Right.Length != Left.Length) throw new ArgumentException("Both channels must be the same length.", nameof(right));
        SampleRate = sampleRate;
    }

    public short[] Left { get; }
    public short[] Right { get; }
    public int SampleRate { get; }
    public long Frames => Left.Length;
    public bool IsMono => ReferenceEquals(Left, Right);
}
