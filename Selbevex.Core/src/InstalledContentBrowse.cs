namespace Selbevex.Core;

/// <summary>
/// One installed content listing: name, author, kind, bytes on disk, install time and whether the
/// current song uses it.
/// </summary>
public sealed record InstalledListing
{
    public string Flc { get; init; } = "";

    public string Name { get; init; } = "";

    public string AuthorName { get; init; } = "";

    public string Kind { get; init; } = "";

    public string Detail { get; init; } = "";

    public long Bytes { get; init; }

    public DateTimeOffset InstalledAt { get; init; }

    public bool UsedByThisSong { get; init; }

    public string SizeLabel => ModulePublish.Bytes(Bytes);

    /// <summary>
    /// Empty or whitespace-only author names show as "unknown", so the by-line is never blank.
    /// </summary>
    public string ByLine => string.IsNullOrWhiteSpace(AuthorName) ? "unknown" : AuthorName;
}

/// <summary>
/// A group of installed modules that share one author.
/// </summary>
public sealed record InstalledModuleGroup(string AuthorName, IReadOnlyList<InstalledListing> Modules);

/// <summary>
/// An unconnected input or output: its <c>Guid</c>, a name, input vs output, and audio vs control.
/// </summary>
public readonly record struct InterfacePort(Guid Id, string Name, bool IsInput, bool IsAudio)
{
    /// <summary>
    /// Joins direction and signal type, so an audio output reads "out/audio" and a control input
    /// reads "in/control".
    /// </summary>
    public string Kind => (IsInput ? "in" : "out") + "/" + (IsAudio ? "audio" : "control");
}
