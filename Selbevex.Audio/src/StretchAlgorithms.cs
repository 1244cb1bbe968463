/*
 * Registry of pitch/stretch backends, with name lookup and one adapter. Each entry pairs display
 * data with factories for offline, live and, for the MNTS 5 family, region engines. Resolve scans
 * All in order and returns the first entry whose Id or any alias matches, ignoring case, and
 * otherwise returns All[0]. LiteEngine runs the Signalsmith offline engine on its lite preset
 * behind IStereoPitchEngine, handling mono calls by feeding one buffer to both channels.
 */
using Selbevex.Audio.Signalsmith;

namespace Selbevex.Audio;

/// <summary>
/// The registry of time/pitch backends a song's <c>PitchEngine</c> names: the Signalsmith phase vocoder (full and
/// lite) and the MNTS 5 family (the onset engine, the two hybrid voicings and the smart chooser).
/// </summary>
public static class StretchAlgorithms
{
    /// <summary>The song default.</summary>
    public const string DefaultId = "signalsmith-lite";

    /// <summary>
    /// Order matters: Resolve returns the first match and falls back to All[0], so the DefaultId
    /// entry must stay first. An id that an earlier entry also lists as an alias is never reached.
    /// </summary>
    public static IReadOnlyList<StretchAlgorithm> All { get; } =
    [
        new()
        {
            // The 44k latency constant is given regardless of the rate a live shifter is later
            // made at.
            Id = DefaultId, DisplayName = "Signalsmith Lite", Description = "Phase vocoder on the cheaper preset.",
            Streaming = true, LatencyFrames = SignalsmithSettings.LiveLatencyFrames44k, Cost = StretchCost.Light,
            CreateOffline = () => new LiteEngine(), CreateLive = rate => new SignalsmithLiveShifter(rate),
        },
        new()
        {
            Id = "signalsmith", DisplayName = "Signalsmith", Description = "Phase vocoder on the default preset.",
            Streaming = true, LatencyFrames = SignalsmithSettings.LiveLatencyFrames44k, Cost = StretchCost.Medium,
            CreateOffline = () => new SignalsmithOfflineEngine(), CreateLive = rate => new SignalsmithLiveShifter(rate),
        },
        new()
        {
            Id = "mnts5", DisplayName = "MNTS 5.0", Description = "Onset-preserving splicer.",
            Streaming = true, LatencyFrames = Mnts5LiveShifter.ReportedLatencyAt44k, Cost = StretchCost.Light,
            CreateOffline = () => new MNTS5(), CreateLive = rate => new Mnts5LiveShifter(rate),
            CreateRegion = (l, r, rate, start, _) => new Mnts5RegionStretcher(l, r, rate, start),
        },
        new()
        {
            Id = "mnts5h", DisplayName = "MNTS 5 Hybrid", Description = "Harmonic split: vocoder and onset engine.",
            LiveStandIn = "mnts5", Cost = StretchCost.Heavy, PreservesFormants = true,
            CreateOffline = () => new MNTS5H(), CreateLive = rate => new Mnts5LiveShifter(rate),
            CreateRegion = (l, r, rate, start, options) => new Mnts5HybridRegionStretcher(l, r, rate, start, options),
        },
        new()
        {
            Id = "mnts5l", DisplayName = "MNTS 5 Lite", Description = "Hybrid without the split.",
            LiveStandIn = "mnts5", Cost = StretchCost.Medium, PreservesFormants = true,
            CreateOffline = () => new MNTS5L(), CreateLive = rate => new Mnts5LiveShifter(rate),
            CreateRegion = (l, r, rate, start, options) => Mnts5HybridRegionStretcher.Lite(l, r, rate, start, options),
        },
        new()
        {
            Id = "mnts5s", DisplayName = "MNTS 5.3", Description = "Picks the vocoder or the onset engine by tonality.",
            LiveStandIn = "mnts5", Cost = StretchCost.Medium, PreservesFormants = true,
            CreateOffline = () => new MNTS5S(), CreateLive = rate => new Mnts5LiveShifter(rate),
            CreateRegion = (l, r, rate, start, options) => Mnts5Smart.Region(l, r, rate, start, options),
        },
    ];

    /// <summary>The backend an id or alias names, ignoring case; any other name, or none, gets the default.</summary>
    public static StretchAlgorithm Resolve(string? name)
    {
        // A null name matches no Id and no non-null alias, so it falls through to the default.
        foreach (var algorithm in All)
            if (string.Equals(algorithm.Id, name, StringComparison.OrdinalIgnoreCase)
                || algorithm.Aliases.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase)))
                return algorithm;
        // All[0] is the DefaultId entry, so an unknown, empty or null name gets the song default.
        return All[0];
    }

    /// <summary>The Signalsmith offline engine on the cheaper preset.</summary>
    private sealed class LiteEngine : IStereoPitchEngine
    {
        /// <summary>
        /// Mono stretch: the sample is passed as both channels and only Left is kept. Pitch factor
        /// 1 means timing only. Zero or negative length gives an empty array, and an equal length
        /// returns the input array itself.
        /// </summary>
        public short[] Stretch(short[] sample, int desiredLength) =>
            desiredLength <= 0 ? [] : sample.Length == desiredLength ? sample
                : SignalsmithOfflineEngine.Stereo(sample, sample, desiredLength, 1f, lite: true).Left;

        /// <summary>
        /// Pitch shift keeps the length. An empty sample is returned as it is.
        /// </summary>
        public short[] PitchShift(short[] sample, float adjust) =>
            sample.Length == 0 ? sample : SignalsmithOfflineEngine.Stereo(sample, sample, sample.Length, adjust, lite: true).Left;

        /// <summary>
        /// Only the left length is compared with the target, so both channels are taken to have the
        /// same length.
        /// </summary>
        public (short[] Left, short[] Right) StretchStereo(short[] left, short[] right, int desiredLength) =>
            desiredLength <= 0 ? ([], []) : left.Length == desiredLength ? (left, right)
                : SignalsmithOfflineEngine.Stereo(left, right, desiredLength, 1f, lite: true);

        /// <summary>
        /// An empty left channel returns both inputs unchanged.
        /// </summary>
        public (short[] Left, short[] Right) PitchShiftStereo(short[] left, short[] right, float adjust) =>
            left.Length == 0 ? (left, right) : SignalsmithOfflineEngine.Stereo(left, right, left.Length, adjust, lite: true);
    }
}
