using System;
using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>
/// One row of a pack's skeleton slot inventory: a channel's content assigned to a bar.
/// </summary>
public sealed class PackCandidate
{
    public Guid PatternId { get; init; }
    public Guid ChannelId { get; init; }
    public string Group { get; init; } = "";
    public string GroupName { get; init; } = "";
    public string Name { get; init; } = "";
    public string ChannelName { get; init; } = "";
    public int Bar { get; init; }
    public int Ordinal { get; init; }
    public bool Excluded { get; init; }
}

public sealed class PackBuildResult
{
    public LoopPackContents? Pack { get; init; }
    public List<PackLoopSlot> Slots { get; init; } = new();
    public List<PackProblem> Problems { get; init; } = new();

    /// <summary>
    /// Only Error problems fail the build; any other kind leaves Ok true, and an empty list counts
    /// as success.
    /// </summary>
    public bool Ok => !Problems.Exists(p => p.Kind == PackProblemKind.Error);
}
