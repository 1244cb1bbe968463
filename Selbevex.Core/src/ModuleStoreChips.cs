namespace Selbevex.Core;

/// <summary>Filter chips in the module store.</summary>
[Flags]
public enum ModuleStoreChips
{
    /// <summary>
    /// Flags: chips combine bitwise; Synths with Free is 5.
    /// </summary>
    None = 0,
    Synths = 1,
    Effects = 2,
    Free = 4,
    Remixes = 8,
}
