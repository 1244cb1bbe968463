/*
 * Holds one timestamped text note for a channel, with a lost flag.
 */
namespace Selbevex.Core;

public sealed class ConversionNote
{
    public System.DateTime At { get; set; }
    public string Channel { get; set; } = "";
    public string Text { get; set; } = "";

    public bool Lost { get; set; }
}
