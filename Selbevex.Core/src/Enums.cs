/*
 * Declares the int-backed enumerations that the core library uses for modes, shapes, data sources
 * and menu choices, some of which give a second name to an existing value.
 */
namespace Selbevex.Core;

public enum AutomationMode
{
    Read,
    Touch,
    Latch,
    Write,
    Off
}

public enum AutomationShape
{
    Curve,
    Hold,
    SCurve
}

public enum AutomationShapePreset
{
    Straight,
    Exponential,
    Logarithmic,
    SCurve,
    Hold
}

public enum BpmSource
{
    None,
    Metadata,
    Detected,
    User,
    /// <summary>
    /// Auto is another name for Metadata (value 1), so the two compare equal, and a stored 1 reads
    /// back as either name.
    /// </summary>
    Auto = Metadata
}

public enum CleanUpMethod
{
    Balanced,
    Forwards,
    Backwards,
    /// <summary>
    /// Hierarchical is only an alias for Balanced (value 0), not a separate method.
    /// </summary>
    Hierarchical = Balanced,
    FreeArea
}

public enum ControlCurve
{
    Linear,
    Exponential,
    Squared,
    Cubed,
    SixthAtCentre
}

public enum ForkVerdict
{
    NotReferenced,
    Fork,
    RemixNotAllowed,
    EditOwn,
    NoAccess
}

public enum MidiSplit
{
    AllInOne,
    PerChannel
}

public enum ModuleUpdateGroup
{
    Modules,
    PresetPacks,
    ContentPacks,
    Yours
}

public enum ReleaseSwitchMode
{
    GoToWebRelease,
    SwitchInPlace,
    DownloadInstaller,
    Looking,
    Unavailable
}

public enum RightClickMenu
{
    None,
    Clip,
    Area
}

public enum SampleFadeShape
{
    Linear,
    FastStart,
    FastEnd,
    FastStartSteep,
    FastEndSteep,
    SlowStartEnd,
    SlowStartEndSteep
}

public enum SampleTempoSource
{
    None,
    Pack,
    Metadata,
    FileName,
    WavChunk,
    Detected
}

public enum TransferCurveMode
{
    Compressor,
    Limiter,
    Expander,
    Dynamics,
    Waveshaper,
    Gate,
    /// <summary>
    /// PowerWah shares value 3 with Dynamics, so a switch on this enum cannot tell them apart.
    /// </summary>
    PowerWah = Dynamics
}
