using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>
/// What a sample clip plays: a region of a wave-bank entry, how it is pitched, stretched and
/// mixed, and its fades. Region bounds are frames (0 = the whole sample) unless the fractions
/// are set.
/// </summary>
public sealed class SampleClipSource
{
    public Guid EntryId { get; set; }
    public long RegionStart { get; set; }
    public long RegionEnd { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? RegionStartFraction { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? RegionEndFraction { get; set; }

    /// <summary>The region's length on the timeline, in ticks.</summary>
    public double RegionTicks { get; set; }

    public float PitchCents { get; set; }

    /// <summary>Null follows the song's key setting.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? PitchCorrection { get; set; }

    /// <summary>The stretch engine, by name; null uses the song's.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Algorithm { get; set; }

    public bool PreserveFormants { get; set; }
    public float GainDb { get; set; }
    public float Pan { get; set; }
    public bool Reverse { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? IntroStart { get; set; }

    public int FadeInTicks { get; set; }
    public int FadeOutTicks { get; set; }
    public SampleFadeShape FadeInShape { get; set; }
    public SampleFadeShape FadeOutShape { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SampleCue>? Cues { get; set; }

    /// <summary>A copy that shares nothing with this source.</summary>
    public SampleClipSource Clone()
    {
        var copy = (SampleClipSource)MemberwiseClone();
        copy.Cues = Cues?.Select(c => new SampleCue { Frame = c.Frame, Name = c.Name }).ToList();
        return copy;
    }

    /// <summary>True when both carry the same cue markers in the same order; null equals empty.</summary>
    public static bool SameCues(SampleClipSource a, SampleClipSource b)
    {
        var x = a.Cues ?? [];
        var y = b.Cues ?? [];
        if (x.Count != y.Count) return false;
        for (var i = 0; i < x.Count; i++)
            if (x[i].Frame != y[i].Frame || x[i].Name != y[i].Name) return false;
        return true;
    }
}
