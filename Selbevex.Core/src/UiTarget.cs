namespace Selbevex.Core;

/// <summary>
/// Where a UI control points: a role, a component slot and a parameter id.
/// </summary>
public sealed class UiTarget
{
    /// <summary>
    /// Fields default to empty strings, never null.
    /// </summary>
    public string Role { get; set; } = "";

    public string ComponentSlot { get; set; } = "";

    public string ParamId { get; set; } = "";

    /// <summary>A shallow copy of this target.</summary>
    public UiTarget Copy() => (UiTarget)MemberwiseClone();
}
