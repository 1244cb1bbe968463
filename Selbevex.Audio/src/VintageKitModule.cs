using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The vintage drum kit — nine drums, one note each: notes 36..44 hit
/// Kick, Snare, Clap, Closed hat, Open hat, 808, High tom, Low tom and Cymbal.
/// Per-drum Tune and Level knobs on the faceplate.
/// </summary>
public static class VintageKitModule
{
    /// <summary>
    /// Ids 3 and 4 keep this kit apart from TrapKitModule's 1 and 2.
    /// </summary>
    public static readonly Guid DefinitionId = Guid.Parse("7ba9c000-4000-4000-8000-000000000003");
    public static readonly Guid LayoutId = Guid.Parse("7ba9c000-4000-4000-8000-000000000004");
    public const string Name = "Vintage kit";
    /// <summary>
    /// Must equal the first drum's note (36), because only array order and this base reach the
    /// selectors.
    /// </summary>
    public const float BaseNote = 36f;

    /// <summary>(name, note, slot) per drum — Cymbal uses slot 9.</summary>
    public static readonly (string Name, int Note, int Slot)[] Drums =
    [
        ("Kick", 36, 0),
        ("Snare", 37, 1),
        ("Clap", 38, 2),
        ("Closed hat", 39, 3),
        ("Open hat", 40, 4),
        ("808", 41, 5),
        ("High tom", 42, 6),
        ("Low tom", 43, 7),
        ("Cymbal", 44, 9),
    ];

    /// <summary>The Tune knob's speed range.</summary>
    public const float TuneSpeedMin = 0.5f, TuneSpeedMax = 2f;

    /// <summary>The kit as a runtime device. Voices: 8.</summary>
    public static ChainDevice BuildDevice()
    {
        var device = ModuleRegistry.DeviceFromDefinition(Build());
        device.SourceDefinitionId = DefinitionId;
        device.MaxVoices = 8;
        return device;
    }

    /// <summary>One sample, one graph. Shared builder — see DrumKitBuilder.</summary>
    public static ModuleDefinition Build()
    {
        // Slot value is 9 plus the third field. Kick through Low tom get 9 to 16, and Cymbal gets
        // 18.
        return DrumKitBuilder.Build(
            DefinitionId, Name, Drums, drum => 9 + drum.Item3,
            BaseNote, TuneSpeedMin, TuneSpeedMax);
    }

    /// <summary>The editable faceplate — the shared drum-kit panel.</summary>
    public static ModuleUiLayout BuildUi() =>
        DrumKitUi.Build(LayoutId, BuildDevice(), Name,
            "Vintage kit — real samples, one note per drum", Drums);
}
