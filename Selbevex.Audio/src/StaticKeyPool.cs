namespace Selbevex.Audio;

// Which band a split core belongs to.
internal enum Mnts5Split { Harmonic, LowBand, None }

// Which PCM store a raw read serves from.
public enum PcmReadKind { Other, PatternBody, ChannelWindow, ClipLap, ClipRegion, BankVoice }

/// <summary>
/// Stores combine bitwise, so each member must stay a distinct power of two; All is the union of
/// the four.
/// </summary>
[Flags]
public enum PcmStore
{
    None = 0,
    PatternBodies = 1,
    PatternTails = 2,
    ClipLaps = 4,
    Bank = 8,
    All = PatternBodies | PatternTails | ClipLaps | Bank
}

// What a query to the render worker asks about.
public enum WorkerQueryKind
{
    Unknown,
    Param,
    Meter,
    Control,
    Port,
    Lfo,
    ChannelCost,
    ModuleCost,
    Env,
    Tap
}
