using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>
/// A peak bank: short PCM renderings of finished sampler sounds, kept inside the project so a
/// load does not have to re-synthesize them.
///
/// Conform settings are omitted from the saved file when unset.
/// </summary>
public sealed class WaveBank
{
    public List<WaveBankEntry> Entries { get; set; } = new();
}

public sealed class WaveBankEntry
{
    /// <summary>
    /// An entry loaded without an Id gets a new Guid on each load.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>Guid of the project LoopPack the render was taken from. Null for events.</summary>
    public Guid? PackId { get; set; }

    /// <summary>Guid of the pack loop this entry belongs to, if any.</summary>
    public Guid? LoopId { get; set; }

    /// <summary>Device source identity this render carries, mirroring the project event field.</summary>
    public string SourceChannelType { get; set; }

    /// <summary>Scale the source to the legacy peak after the cut.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Normalize { get; set; }

    /// <summary>Source length in frames. 0 takes the whole PCM.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int SourceLengthFrames { get; set; }

    /// <summary>The entry this one was derived from, if any.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? DerivedFrom { get; set; }

    /// <summary>Source PCM before conform.</summary>
    public byte[] Pcm { get; set; }

    public byte[] PcmWv { get; set; }
    /// <summary>
    /// A null or non-positive value makes DeclaredOrLegacyBars fall back to the pack-loop length or
    /// 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? DeclaredBars { get; set; }

    /// <summary>Confirmed or estimated tempo recorded for the sound.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? SourceBpm { get; set; }

    /// <summary>
    /// The enum member with value 0 is never written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public BpmSource BpmSource { get; set; }

    /// <summary>
    /// This default applies when a loaded entry has no SampleRate field.
    /// </summary>
    public int SampleRate { get; set; } = 44100;
}
