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
    /// <summary>The two module kinds under the store's other names.</summary>
    Element = Synth,
    Remix = Effect,
}
