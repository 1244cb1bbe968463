namespace Selbevex.Core;

/// <summary>A store module in a song that stays locked for whoever the song is shared with.</summary>
public sealed record ModuleShareWarning(string ProductCode, string Name, string AuthorName, List<string> Channels);
