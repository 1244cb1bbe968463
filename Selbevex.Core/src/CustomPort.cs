using System;

namespace Selbevex.Core;

/// <summary>
/// A user-defined graph port. Name + direction (input/output) + signal type (data/audio).
/// The id defaults to a new Guid.
/// </summary>
public sealed class CustomPort
{
    /// <summary>
    /// Each new instance gets a fresh id; a deserialiser or caller may overwrite it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>
    /// False means an output port.
    /// </summary>
    public bool IsInput { get; set; }
    /// <summary>
    /// False means a data port.
    /// </summary>
    public bool IsAudio { get; set; }
}
