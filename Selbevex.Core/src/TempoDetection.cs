namespace Selbevex.Core;

/// <summary>
/// One candidate bar count with the tempo it is checked at.
/// </summary>
public sealed class TempoCandidate
{
    /// <summary>The bar count this candidate assumes.</summary>
    public int Bars { get; init; }

    /// <summary>The tempo the whole span is checked at with this bar count.</summary>
    public double Bpm { get; init; }

    /// <summary>How well the onsets fit this bar count at the whole-span tempo.</summary>
    public double Fit { get; set; }

    /// <summary>How well the onsets fit the half-bar alternative.</summary>
    public double HalfFit { get; set; }

    /// <summary>This candidate's probability among all the candidates.</summary>
    public double Probability { get; set; }
}

/// <summary>
/// An analysed sample: the onsets, and every candidate the model weighed.
/// </summary>
public sealed class TempoAnalysis
{
    /// <summary>The sample length, in seconds, at the rate the reference was passed at.</summary>
    public double Seconds { get; init; }

    /// <summary>
    /// The onsets: frame index and onset energy.
    /// </summary>
    public List<(double Frame, double Energy)> Onsets { get; set; } = [];

    /// <summary>The weight of the onsets.</summary>
    public double OnsetWeight { get; set; }

    /// <summary>The best tempo with no bar count assumed.</summary>
    public double FreeBpm { get; set; }

    /// <summary>The best fit with no bar count assumed.</summary>
    public double FreeFit { get; set; }

    /// <summary>The free fit over the runner-up's.</summary>
    public double FreeMargin { get; set; }

    /// <summary>
    /// Every whole bar count a fit was made at, at the fitted tempo, and the probability the
    /// model gives each.
    /// </summary>
    public List<TempoCandidate> Candidates { get; } = [];
}
