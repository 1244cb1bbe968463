namespace Selbevex.Core;

/// <summary>What a store entry is.</summary>
public enum ModuleStoreKind
{
    /// <summary>
    /// What a store entry is.
    /// </summary>
    Synth,
    Effect,
    PresetPack,
    ContentPack,
}
