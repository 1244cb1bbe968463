using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>
/// A file a module carries inside itself (an image, a sample, a script), with its terms; the
/// same shape as a <see cref="SoundFontEntry"/>.
/// </summary>
public sealed class EmbeddedContentItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Format { get; set; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Licence { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Author { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Attribution { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceUrl { get; set; }

    public byte[]? Data { get; set; }
}
