namespace Selbevex.Core.Midi;

/// <summary>One controller binding: a CC (on a specific channel, or any) to one
/// float parameter of a module or effect instance.
/// </summary>
/// <param name="Controller">CC number, 0-127.</param>
/// <param name="Channel">MIDI channel (0-15), or <see cref="AnyChannel"/>.</param>
/// <param name="ModuleInstanceId">The instance the parameter belongs to.</param>
/// <param name="ParamId">The parameter's id on that instance.</param>
/// <param name="Min">Value at CC 0. A reversed <c>Min > Max</c> maps the
/// controller the other way round.</param>
/// <param name="Max">Value at CC 127.</param>
/// <param name="Stepped">True to round to whole numbers - for discrete
/// parameters.</param>
/// <param name="Label">What the binding reads as in the list, e.g.
/// "Filter cutoff". Empty for nothing.</param>
public sealed record MidiMapping(
    int Controller,
    int Channel,
    Guid ModuleInstanceId,
    string ParamId,
    float Min,
    float Max,
    bool Stepped,
    string Label)
{
    /// <summary>Matches any channel.</summary>
    public const int AnyChannel = -1;

    /// <summary>Whether this binding listens to the given incoming CC.
    /// </summary>
    public bool Matches(int channel, int controller) =>
        controller == Controller && (Channel == AnyChannel || Channel == channel);

    /// <summary>Whether this binding drives the given parameter.</summary>
    public bool SameTarget(Guid moduleInstanceId, string paramId) =>
        ModuleInstanceId == moduleInstanceId &&
        string.Equals(ParamId, paramId, StringComparison.Ordinal);

    /// <summary>Converts a controller value to the parameter's natural units,
    /// along the straight line from <see cref="Min"/> to <see cref="Max"/>,
    /// rounding to whole numbers when <see cref="Stepped"/>.</summary>
    public float ValueFor(int ccValue)
    {
        // Out-of-range input is clamped, so 200 reads as 127 and -5 as 0. Example: CC 64 gives
        // 64/127 ≈ 0.504.
        float normalised = Math.Clamp(ccValue, 0, 127) / 127f;
        // With Min 0 and Max 10, CC 64 gives about 5.04. With Min 10 and Max 0 it gives about
        // 4.96.
        float natural = Min + normalised * (Max - Min);
        // MathF.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
        return Stepped ? MathF.Round(natural) : natural;
    }
}
