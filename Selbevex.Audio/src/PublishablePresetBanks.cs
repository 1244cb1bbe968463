using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// #255: the shipped preset banks. Each names the device its presets are restored onto and builds both that device and the presets.
/// </summary>
public static class PublishablePresetBanks
{
    /// <summary>
    /// A shipped bank's name plus factories for its target device and presets, built afresh on each
    /// call.
    /// </summary>
    public sealed class Bank
    {
        public required string Name { get; init; }
        public required Func<ChainDevice> BuildTarget { get; init; }
        public required Func<List<Preset>> BuildPresets { get; init; }
    }

    public static IReadOnlyList<Bank> All { get; } =
    [
        new() { Name = "Grrowl", BuildTarget = BifrostModule.BuildDevice, BuildPresets = BifrostPresets.BuildGrrowl },
    ];

    /// <summary>
    /// A blank name matches nothing. Lookup ignores case, and the first bank in list order wins.
    /// </summary>
    public static Bank? Named(string name)
        => string.IsNullOrWhiteSpace(name) ? null
            : All.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
}
