namespace Selbevex.Core;

/// <summary>
/// One point of an automation lane. <see cref="Shape"/> and <see cref="Curve"/> describe the
/// segment that starts here; a lane's points are kept sorted by <see cref="Beats"/>.
/// </summary>
public sealed class AutomationPoint
{
    public double Beats { get; set; }
    public float Value { get; set; }
    public AutomationShape Shape { get; set; }

    /// <summary>-1..1; 0 with <see cref="AutomationShape.Curve"/> is a straight segment.</summary>
    public float Curve { get; set; }
}
