/*
 * Immutable records pairing an Id with before-and-after patterns or definitions, or earlier
 * version counts.
 */
namespace Selbevex.Core;

public sealed record PatternSwap(Guid Id, Pattern Was, Pattern Now);

public sealed record DefinitionSwap(Guid Id, ModuleDefinition Was, ModuleDefinition Now);

public sealed record FolderStamp(Guid Id, int WasVersion, int WasDismissed);
