namespace Selbevex.Audio;

/// <summary>An Ogg Vorbis render of a module's output, for auditioning it.</summary>
public sealed class ModulePreview
{
    /// <summary>The encoded Ogg document.</summary>
    public byte[] Ogg { get; init; }

    public string Mime => "audio/ogg";

    public string FileName => "preview.ogg";

    /// <summary>Length of the render, in seconds.</summary>
    public double Seconds => SampleRate > 0 ? Left.Length / (double)SampleRate : 0;

    /// <summary>The left channel.</summary>
    public short[] Left { get; init; } = [];

    public short[] Right { get; init; } = [];

    /// <summary>
    /// Seconds divides the length of Left by this, and zero or negative gives 0. For example, 88200
    /// samples at 44100 is 2 seconds.
    /// </summary>
    public int SampleRate { get; init; } = 44100;

    public float RawPeak { get; init; }

    public float Gain { get; init; }

    public bool Silent { get; init; }

    public string Shape { get; init; } = "";

    public string? Error { get; init; }
}
