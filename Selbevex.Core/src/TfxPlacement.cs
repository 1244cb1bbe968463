namespace Selbevex.Core;

/// <summary>Where an effect is placed in processing.</summary>
public enum TfxPlacement
{
    /// <summary>
    /// Where an effect runs in processing.
    /// </summary>
    PreEffects,
    PostEffects,
    NonRealTime,
    Pre = PreEffects,
    Nrt = NonRealTime,
    Master,
}
