/*
 * Holds one song's settings and content as a plain mutable object graph that System.Text.Json
 * reads and writes; SongCapture serializes it through SongSerializer's options. Initializers give
 * each new Song a fresh Id, default tempo and meter, and empty lists.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbevex.Core;

public sealed class Song
{
    public const int CurrentFormatVersion = 40;
    /// <summary>
    /// Left out of the JSON when null, so songs without conversion notes carry no key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ConversionNote>? ConversionNotes { get; set; }

    /// <summary>
    /// Never serialized, so the flag does not survive a save and reload.
    /// </summary>
    [JsonIgnore]
    public bool ConversionJustHappened { get; set; }
    public DateTime LastModified { get; set; }
    public SongOrigin? Origin { get; set; }
    public int LengthBars { get; set; }
    public PackSource? PackSource { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SongMarker>? Markers { get; set; }

    /// <summary>
    /// A Song built in code starts at the current format version.
    /// </summary>
    public int FormatVersion { get; set; } = CurrentFormatVersion;
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public string Blurb { get; set; } = "";
    public string CloudFolder { get; set; } = "";
    public int Bpm { get; set; } = 120;
    public int BeatsPerBar { get; set; } = 4;
    public int BeatUnit { get; set; } = 4;
    public bool TimeStretch { get; set; } = true;
    public string PitchEngine { get; set; } = "signalsmith-lite";

    /// <summary>
    /// SelectionPreview finds channels here by Id, and its Prepare solos one and trims every
    /// channel's clips.
    /// </summary>
    public List<Channel> Channels { get; set; } = [];
    public List<Pattern> Patterns { get; set; } = [];
    public List<SampleClipDefinition> SampleClips { get; set; } = [];
    public List<ModuleDefinition> ModuleDefinitions { get; set; } = [];
    public WaveBank WaveBank { get; set; } = new();
    public List<SoundFontEntry> SoundFonts { get; set; } = [];
    public List<ContentRef> Content { get; set; } = [];
    public List<PatternRenderCacheEntry> PatternRenderCache { get; set; } = [];

    public List<WaveCredit> Credits { get; set; } = [];
    public List<ModuleCredit> ModuleCredits { get; set; } = [];
}
