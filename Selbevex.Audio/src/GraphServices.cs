namespace Selbevex.Audio;

/// <summary>What the song gives the modules a graph runs: its wave bank, imported content, pitch engine and timing.</summary>
public sealed class GraphServices
{
    public IWaveBankSampleSource? WaveBank { get; init; }
    public IContentSource? Content { get; init; }
    public ISoundFontSource? SoundFonts { get; init; }
    public string PitchEngineName { get; init; } = "";
    public int BeatsPerBar { get; init; } = Selbevex.Core.SongTiming.DefaultBeatsPerBar;
    public bool TimeStretch { get; init; }

    /// <summary>Heavy loads (tables, fonts) are requested in the background rather than made on the audio thread.</summary>
    public bool DeferHeavyLoads { get; init; }
}
