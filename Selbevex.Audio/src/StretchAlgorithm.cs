namespace Selbevex.Audio;

/// <summary>
/// One registered time/pitch backend: its identity, what it advertises, and the factories
/// for its offline, live and region instances.
/// </summary>
public sealed class StretchAlgorithm
{
    // Set through CreateLegacyEngine's init; null means the default wrapper around CreateOffline.
    private readonly Func<IPitchEngine>? _createLegacyEngine;

    public required string Id { get; init; }
    public IReadOnlyList<string> Aliases { get; init; } = [];

    /// <summary>
    /// Ordinal within the <see cref="Id"/>: 1 is the first build, and a new build of the same
    /// Id ships as 2, 3, …
    /// </summary>
    public int Version { get; init; } = 1;
    public required string DisplayName { get; init; }
    public required string Description { get; init; }

    /// <summary>
    /// True when the backend's live form is a streaming transformer and can be the synth's
    /// per-note engine.
    /// </summary>
    public bool Streaming { get; init; }

    public string? LiveStandIn { get; init; }

    /// <summary>
    /// Streaming frames of look-ahead from audio in to audio out.
    /// </summary>
    public int LatencyFrames { get; init; }

    /// <summary>
    /// The cost the backend advertises.
    /// </summary>
    public StretchCost Cost { get; init; }

    /// <summary>
    /// The offline instances the renderer uses.
    /// </summary>
    public required Func<IPitchEngine> CreateOffline { get; init; }

    /// <summary>
    /// The legacy engine factory; unless one is set, a fresh offline instance wrapped in
    /// <see cref="InvertedPitchEngine"/>.
    /// </summary>
    public Func<IPitchEngine> CreateLegacyEngine
    {
        // With no explicit factory, each call to the getter returns a new delegate, and each
        // invocation makes a fresh offline engine wrapped in the inverted engine.
        get => _createLegacyEngine ?? (() => new InvertedPitchEngine(CreateOffline()));
        init => _createLegacyEngine = value;
    }

    /// <summary>
    /// Stretches a stereo pair to <c>desiredLength</c>: through the engine's stereo entry when
    /// it has one and both channels are the same length, otherwise as two independent mono
    /// passes.
    /// </summary>
    public (short[] Left, short[] Right) StretchStereo(short[] left, short[] right, int desiredLength)
    {
        // Every call makes new engine instances, so no engine state carries over between requests.
        var engine = CreateOffline();
        // The stereo entry is used only for equal-length channels. Unequal channels take the mono
        // path, even on a stereo-capable engine.
        if (engine is IStereoPitchEngine stereo && left.Length == right.Length)
            return stereo.StretchStereo(left, right, desiredLength);
        // A second offline instance handles the right channel, so the two mono passes share no
        // engine state.
        return (engine.Stretch(left, desiredLength), CreateOffline().Stretch(right, desiredLength));
    }
    public required Func<int, IStreamingPitchShifter> CreateLive { get; init; }

    /// <summary>
    /// The region stretcher factory; null on a backend without one.
    /// </summary>
    public Func<LoopedRegionSource, LoopedRegionSource, int, double, StretchOptions, IRegionStretcher>? CreateRegion { get; init; }

    /// <summary>
    /// Whether the backend preserves formants on request
    /// (<see cref="StretchOptions.PreserveFormants"/>).
    /// </summary>
    public bool PreservesFormants { get; init; }

    public bool Selectable { get; init; } = true;

    /// <summary>
    /// For example, "rubber v2". The version suffix tells builds of the same Id apart.
    /// </summary>
    public override string ToString() => Id + " v" + Version;
}
