namespace Selbevex.Services;

/// <summary>The licence a sound comes under, and the credit it asks for.</summary>
public sealed class WaveLicence
{
    public LicenceTier Tier { get; init; } = LicenceTier.Unknown;

    /// <summary>The licence's short name.</summary>
    public string Name { get; init; } = "";

    /// <summary>More about the licence, such as its address.</summary>
    public string? Details { get; init; }

    /// <summary>The credit line a song using the sound carries; null when none is asked for.</summary>
    public string? Attribution { get; init; }

    /// <summary>Whether the sound is held back until it is licensed.</summary>
    public bool Gated { get; init; }

    public static WaveLicence Unknown { get; } = new() { Name = LicenceInfo.ShortName(LicenceTier.Unknown) };
}
