namespace Selbevex.Core;

/// <summary>
/// An automation phrase kept apart from any parameter: one envelope, its length and the shape of it.
/// <para>
/// The points are stored from beat zero, so pasting it onto a lane is an offset. If the target parameter has a different range the paste renormalises: the height of the phrase is kept.
/// </para>
/// </summary>
public sealed class AutomationSnippet
{
    public string Name { get; set; } = "";
    public string ParamLabel { get; set; } = "";
    public double LengthBeats { get; set; }
    /// <summary>
    /// NormalisedValues pairs with these points by index.
    /// </summary>
    public List<AutomationPoint> Points { get; set; } = new();

    /// <summary>The height of each point within the source range, top = 1, bottom = 0.</summary>
    public List<float> NormalisedValues { get; set; } = new();

    public bool Locked { get; set; }

    /// <summary>The range the points were copied in, so a paste between lanes of different widths can renormalise.</summary>
    public float SourceMin { get; set; }
    /// <summary>
    /// The defaults are min 0 and max 1, so an unset snippet is read as a 0..1 range.
    /// </summary>
    public float SourceMax { get; set; } = 1f;

    /// <summary>The trick layer the lane carried over this span, zero-based.</summary>
    public List<TrickRegion> TrickRegions { get; set; } = new();

    /// <summary>
    /// The clone gets its own lists, so adding or removing entries does not reach the original.
    /// </summary>
    public AutomationSnippet Clone() => new()
    {
        Name = Name,
        ParamLabel = ParamLabel,
        LengthBeats = LengthBeats,
        Locked = Locked,
        SourceMin = SourceMin,
        SourceMax = SourceMax,
        Points = AutomationCurve.Copy(Points),
        NormalisedValues = new List<float>(NormalisedValues),
        TrickRegions = TrickLaneMath.Clone(TrickRegions),
    };
}
