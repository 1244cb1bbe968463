namespace Selbevex.Audio;

/// <summary>
/// The legacy channel strip's reverb presets (the four <c>fx.reverb</c> choices): per side, feedback taps at a
/// delay, in the preset's milliseconds (the strip plays them at an eighth), and how much of the tap feeds back.
/// </summary>
public static class LegacyReverbLibrary
{
    public readonly record struct ReverbTap(float Milliseconds, float Damp);

    public sealed record Preset(ReverbTap[] Left, ReverbTap[] Right);

    private static readonly Dictionary<string, Preset> Presets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Room"] = new([new(41, 0.5f), new(67, 0.4f), new(97, 0.3f), new(131, 0.2f)],
            [new(47, 0.5f), new(73, 0.4f), new(103, 0.3f), new(139, 0.2f)]),
        ["Big Room"] = new([new(89, 0.55f), new(131, 0.45f), new(181, 0.35f), new(241, 0.25f), new(307, 0.15f)],
            [new(97, 0.55f), new(139, 0.45f), new(193, 0.35f), new(251, 0.25f), new(317, 0.15f)]),
        ["Chamber 1"] = new([new(59, 0.6f), new(83, 0.45f), new(113, 0.35f), new(157, 0.2f)],
            [new(61, 0.6f), new(89, 0.45f), new(119, 0.35f), new(163, 0.2f)]),
        ["Chamber 2"] = new([new(71, 0.6f), new(107, 0.5f), new(149, 0.35f), new(199, 0.25f), new(263, 0.1f)],
            [new(79, 0.6f), new(113, 0.5f), new(157, 0.35f), new(211, 0.25f), new(271, 0.1f)]),
    };

    /// <summary>The named preset; any other name gets "Big Room", a channel's default.</summary>
    public static Preset Get(string? type) =>
        type is not null && Presets.TryGetValue(type, out var preset) ? preset : Presets["Big Room"];
}
