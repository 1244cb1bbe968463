namespace Selbevex.Core;

/// <summary>A named marker at a frame of a sample.</summary>
public sealed class SampleCue
{
    public long Frame { get; set; }
    public string Name { get; set; } = "";
}
