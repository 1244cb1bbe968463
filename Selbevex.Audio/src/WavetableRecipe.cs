namespace Selbevex.Audio;

/// <summary>
/// A designed wavetable: the family that synthesises it (<see cref="WavetableGenerator"/>), its
/// display name and the family's parameters.
/// </summary>
public readonly record struct WavetableRecipe(string Name, string FamilyId, float[] Parameters);
