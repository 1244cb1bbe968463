namespace Selbevex.Audio;

/// <summary>
/// #450: the switch for the breakdown of what the audio pipeline costs per audio
/// frame. Opt-in through a preference; a session override can force it on for the
/// sessions that consume the breakdown.
/// </summary>
public static class AudioCostProfiler
{
    /// <summary>False keeps the profiling off. The session override and the opt-in
    /// preference are OR'd, and flipping either brings the collection up at once.</summary>
    public static bool Enabled;

    /// <summary>The session override; outranks the opt-in preference.</summary>
    public static bool SessionOverride { get; private set; }

    /// <summary>Applies the opt-in preference. The session override outranks it; both
    /// feed the same <see cref="Enabled"/> truth table.</summary>
    public static void ApplyPreference(bool showPipelineCost)
        => Enabled = showPipelineCost || SessionOverride;

    /// <summary>The session ignition: sets the override and re-applies the preference,
    /// so <see cref="Enabled"/> is up whatever the opt-in preference says while the
    /// override is on.</summary>
    public static void SetSessionOverride(bool on, bool showPipelineCost) { SessionOverride = on; ApplyPreference(showPipelineCost); }
}
