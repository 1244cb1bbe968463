using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// What every node of one channel graph shares while it renders: the rate and bar, the slice
/// being rendered, the channel's key input, the voice being rendered and the song's services.
/// </summary>
internal sealed class GraphContext
{
    public GraphContext(int sampleRate, int barFrames, int beatsPerBar, IReadOnlyList<ModuleDefinition> definitions,
        GraphServices? services, bool worldPhase)
    {
        SampleRate = sampleRate;
        BarFrames = barFrames;
        BeatsPerBar = Math.Max(1, beatsPerBar);
        FramesPerBeat = BeatsModule.FramesPerBeat(barFrames, BeatsPerBar);
        Definitions = definitions;
        Services = services;
        WorldPhase = worldPhase;
    }

    public int SampleRate { get; }
    public int BarFrames { get; }
    public int BeatsPerBar { get; }
    public double FramesPerBeat { get; }
    public IReadOnlyList<ModuleDefinition> Definitions { get; }
    public GraphServices? Services { get; }

    /// <summary>Free-running modulators follow the song position rather than their own start.</summary>
    public bool WorldPhase { get; }

    public int Bar;

    /// <summary>The seed for the node being made (random sources start from it).</summary>
    public uint Seed;

    /// <summary>First frame of the slice within the bar.</summary>
    public int Frame;

    /// <summary>The control tick the slice lies in (<see cref="Frame"/> / 64).</summary>
    public int Tick => Frame / ChannelModuleGraph.TickFrames;

    public long SongFrame => (long)Bar * BarFrames + Frame;

    public double Beat => SongFrame / FramesPerBeat;

    public Dsp.SongClock Clock => new(SongFrame, FramesPerBeat);

    public readonly float[] KeyL = new float[ChannelModuleGraph.TickFrames];
    public readonly float[] KeyR = new float[ChannelModuleGraph.TickFrames];
    public bool HasKey;

    /// <summary>The voice whose graph is rendering, or null outside voices.</summary>
    public VoiceNode.Voice? Voice;

    /// <summary>The blocks the voices of one device hand a tap, summed until the device writes them once.</summary>
    public readonly List<(AudioTap Tap, float[] A, float[] B)> VoiceTapSums = new();

    /// <summary>Hears voices' audio by note; null when no one listens.</summary>
    public INoteVoiceTap? VoiceTap;

    /// <summary>Each voice is heard under its own note; otherwise a device's sum under its latest note.</summary>
    public bool PerVoice = true;

    /// <summary>Frames into the tick a note struck this tick starts at (0 when none did).</summary>
    public float TriggerPhase => Voice is { Triggered: true } v ? v.Phase : 0f;
}
