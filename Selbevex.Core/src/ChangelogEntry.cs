namespace Selbevex.Core;

/// <summary>One release's notes; <see cref="UserFacing"/> is false for notes only developers read.</summary>
public sealed record ChangelogEntry(string Version, string Text, bool UserFacing = true);
