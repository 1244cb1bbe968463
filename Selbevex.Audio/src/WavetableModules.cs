/*
 * Describes the two generator modules to the rest of the program: their type IDs, the ports each
 * exposes with defaults and ranges, and the label lists behind their choice ports. It also
 * provides thin pass-throughs to WavetableBank for listing, checking, building and releasing
 * factory tables. A choice port's Max is its label count minus one, so its values are label
 * indices.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>Module type IDs &amp; descriptors for the wavetable oscillator &amp; noise source.</summary>
public static class WavetableModules
{
    public const string WavetableTypeId = "gen.wavetable";
    public const string NoiseTypeId = "gen.noise";
    /// <summary>
    /// Equals the voices port's Max and the length of VoiceChoices; WavetableOscState also clamps
    /// the voice count to 1..7.
    /// </summary>
    public const int MaxUnisonVoices = 7;

    /// <summary>
    /// The bank's names double as the table port's labels, so the port's Max follows the bank's
    /// name count, and FactoryTableNames hands out this same array.
    /// </summary>
    private static readonly string[] TableChoices = WavetableBank.Names;

    /// <summary>
    /// The float nearest one third. WavetableOscState reads frame position × (frames − 1), so on a
    /// four-frame table this lands on frame 1 with a mix of almost zero.
    /// </summary>
    public const float SubTriangleTrianglePosition = 0.33333334f;

    /// <summary>
    /// The value passed on as wtMode is the index, not the size order: 0 Resynth, 1 2048, 2 1024, 3
    /// 4096. WavetableOscState hands it to its extraction cache together with the slot.
    /// </summary>
    private static readonly string[] WavetableSourceModeChoices = { "Resynth", "2048 frames", "1024 frames", "4096 frames" };
    private static readonly string[] NoiseChoices = { "White", "Pink" };
    private static readonly string[] VoiceChoices = { "1", "2", "3", "4", "5", "6", "7" };
    /// <summary>
    /// Indices are the warp values WavetableOscState switches on: 1, 4, 5, 8 and 9 move the read
    /// phase, and 3, 6, 7 and 10 reshape the sample. Modes 2 and 6 read a slave phase running 1 + 7
    /// × amount times faster. Reordering the labels changes which mode plays.
    /// </summary>
    private static readonly string[] WarpChoices = { "Off", "Bend", "Sync", "Fold", "Mirror", "Squeeze", "Formant", "Quantize", "Pulse", "Asym", "Flip" };
    /// <summary>
    /// Must equal WarpChoices.Length, because the warp port's Max is this value minus one.
    /// </summary>
    public const int WarpModeCount = 11;
    private static readonly string[] SyncChoices = { "Off", "On" };
    private static readonly string[] MorphChoices =
    {
        "Off", "Low Pass", "High Pass", "Harmonic Stretch", "Inharmonic Stretch",
        "Formant Shift", "Smear", "Random Amp", "Phase Disperse", "Shepard",
    };
    /// <summary>
    /// Must equal MorphChoices.Length (ten labels), because the morph port's Max is this value
    /// minus one.
    /// </summary>
    public const int MorphModeCount = 10;

    /// <summary>
    /// Pitch is a note number that the oscillator turns into 440 × 2^((pitch − 69)/12) Hz, so the
    /// default of 60 plays about 261.6 Hz. Detune is the full spread, with the outer voices at ±
    /// half, so 12 cents gives ±6. A wtSource of −1 skips the wave bank slot and reads the factory
    /// table. The ring factor is 1 + (rmIn − 1) × rmAmount, so an amount of 0 leaves the signal
    /// untouched. Sync in restarts the voices on a rise through 0.5, but only when Hard sync is On.
    /// </summary>
    public static readonly ModuleDescriptor WavetableDescriptor = new()
    {
        TypeId = WavetableTypeId,
        EditorKind = UiElementKind.TileCard,
        Ports =
        [
            new PortDescriptor { Id = "pitch", Name = "Pitch", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 60f, Min = 0f, Max = 127f, Kind = PortKind.Pitch },
            new PortDescriptor { Id = "position", Name = "Position", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "table", Name = "Table", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = TableChoices.Length - 1, Kind = PortKind.Choice, Choices = TableChoices },
            new PortDescriptor { Id = "fmIn", Name = "FM in", Direction = PortDirection.Input, Rate = PortRate.Audio, Default = 0f, Min = -1f, Max = 1f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "fmAmount", Name = "FM amount", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 8f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "voices", Name = "Unison voices", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f, Min = 1f, Max = 7f, Kind = PortKind.Choice, Choices = VoiceChoices },
            new PortDescriptor { Id = "detune", Name = "Unison detune (cents)", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 12f, Min = 0f, Max = 50f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "stereoSpread", Name = "Unison width", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "warp", Name = "Warp mode", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = WarpModeCount - 1, Kind = PortKind.Choice, Choices = WarpChoices },
            new PortDescriptor { Id = "warpAmount", Name = "Warp amount", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "wtSource", Name = "Wave bank slot", Direction = PortDirection.Input, Rate = PortRate.Control, Default = -1f, Min = -1f, Max = 127f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "wtMode", Name = "Wave bank read", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = WavetableSourceModeChoices.Length - 1, Kind = PortKind.Choice, Choices = WavetableSourceModeChoices },
            new PortDescriptor { Id = "rmIn", Name = "RM in", Direction = PortDirection.Input, Rate = PortRate.Audio, Default = 0f, Min = -1f, Max = 1f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "rmAmount", Name = "RM amount", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "syncIn", Name = "Sync in", Direction = PortDirection.Input, Rate = PortRate.Audio, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "sync", Name = "Hard sync", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = SyncChoices },
            new PortDescriptor { Id = "morph", Name = "Morph", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = MorphModeCount - 1, Kind = PortKind.Choice, Choices = MorphChoices },
            new PortDescriptor { Id = "morphAmount", Name = "Morph amount", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "syncOut", Name = "Sync out", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = 0f, Max = 1f },
        ],
    };

    /// <summary>
    /// Type 0 gives white and 1 gives pink, matching the kind test in NoiseOscState.Render; level
    /// scales every sample.
    /// </summary>
    public static readonly ModuleDescriptor NoiseDescriptor = new()
    {
        TypeId = NoiseTypeId,
        Ports =
        [
            new PortDescriptor { Id = "type", Name = "Type", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = NoiseChoices.Length - 1, Kind = PortKind.Choice, Choices = NoiseChoices },
            new PortDescriptor { Id = "level", Name = "Level", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };

    /// <summary>Names of the factory tables.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> FactoryTableNames => TableChoices;

    /// <summary>Whether factory table <paramref name="index"/> is built into the shared
    /// <see cref="WavetableBank"/>.</summary>
    public static bool IsFactoryTableBuilt(int index) => WavetableBank.TryAt(index, out _);

    /// <summary>Builds factory table <paramref name="index"/> synchronously.</summary>
    public static void BuildFactoryTable(int index) => WavetableBank.At(index);

    /// <summary>Releases one factory slot's built copy.</summary>
    public static void ForgetFactoryTable(int index) => WavetableBank.Forget(index);
}
