namespace Selbevex.Audio;

/// <summary>
/// One built-in effect: its picker name and group, the kernel type it runs, the picture its panel
/// draws and its controls (one per control input of the kernel, in port order).
/// </summary>
public sealed record EffectDeclaration(Guid Id, string Name, string Category, string TypeId, EffectDisplay Display,
    IReadOnlyList<EffectControl> Controls);
