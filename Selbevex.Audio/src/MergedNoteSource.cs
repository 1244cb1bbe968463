using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>One pattern clip whose notes a graph plays in a bar alongside others (a group bus playing its children's notes).</summary>
public sealed record MergedNoteSource(Pattern Pattern, LoopClip Clip);
