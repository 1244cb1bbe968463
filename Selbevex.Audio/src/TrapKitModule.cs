using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The trap drum kit — nine templates, one note each.
/// Notes 36..44 hit Kick, Snare, Clap, Closed hat, Open hat, 808, High tom,
/// Low tom, Cymbal. Per-drum Tune and Level knobs on the faceplate.
/// </summary>
public static class TrapKitModule
{
    /// <summary>
    /// Definition and layout ids end in 1 and 2. VintageKitModule uses 3 and 4 of the same prefix,
    /// so the two kits never collide.
    /// </summary>
    public static readonly Guid DefinitionId = Guid.Parse("7ba9c000-4000-4000-8000-000000000001");
    public static readonly Guid LayoutId = Guid.Parse("7ba9c000-4000-4000-8000-000000000002");
    public const string Name = "Trap kit";
    /// <summary>
    /// Must equal the first drum's note (36). The selectors place drums by array position counted
    /// from this note.
    /// </summary>
    public const float BaseNote = 36f;

    /// <summary>(name, note, template index) per drum, ascending by note.</summary>
    public static readonly (string Name, int Note, int Template)[] Drums =
    [
        ("Kick", 36, 0),
        ("Snare", 37, 1),
        ("Clap", 38, 2),
        ("Closed hat", 39, 3),
        ("Open hat", 40, 4),
        ("808", 41, 5),
        ("High tom", 42, 6),
        ("Low tom", 43, 7),
        ("Cymbal", 44, 8),
    ];

    /// <summary>The Tune knob's speed range.</summary>
    public const float TuneSpeedMin = 0.5f, TuneSpeedMax = 2f;

    /// <summary>The drum kit as a runtime device. Voices: 8.</summary>
    public static ChainDevice BuildDevice()
    {
        var device = ModuleRegistry.DeviceFromDefinition(Build());
        device.SourceDefinitionId = DefinitionId;
        // Matches the MaxVoices = 8 that DrumKitBuilder sets on the definition.
        device.MaxVoices = 8;
        return device;
    }

    /// <summary>One sample, one graph. Shared builder — see DrumKitBuilder.</summary>
    public static ModuleDefinition Build()
    {
        // The template index is used directly as the sample slot, so Kick through Cymbal select
        // slots 0 to 8.
        return DrumKitBuilder.Build(
            DefinitionId, Name, Drums, drum => drum.Template,
            BaseNote, TuneSpeedMin, TuneSpeedMax);
    }

    /// <summary>The editable faceplate — the shared drum-kit panel.</summary>
    public static ModuleUiLayout BuildUi() =>
        DrumKitUi.Build(LayoutId, BuildDevice(), Name,
            "Trap kit — real samples, one note per drum", Drums);
}
