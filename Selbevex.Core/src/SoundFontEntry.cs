namespace Selbevex.Core;

/// <summary>
/// A SoundFont that travels with the song: <see cref="Data"/> holds the font's bytes, so a song plays
/// the same on any machine.
/// </summary>
public sealed class SoundFontEntry
{
    /// <summary>
    /// Regenerated on each construction; the stored value replaces it when read.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Attribution { get; set; } = "";

    /// <summary>When set, names a built-in SoundFont shipped with the app rather than song data.</summary>
    public string BuiltInKey { get; set; } = "";

    /// <summary>Provenance of a built-in font (licence, author and source address), written only when
    /// set.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Licence { get; set; }
    /// <summary>
    /// The attribute overrides the serializer-wide Never, so a null is left out.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Author { get; set; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceUrl { get; set; }

    /// <summary>
    /// System.Text.Json writes a byte array as a Base64 string, so a 3 MB font takes about 4 MB of
    /// text.
    /// </summary>
    public byte[]? Data { get; set; }
}
