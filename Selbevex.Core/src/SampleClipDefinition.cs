using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>
/// One **song-wide sample clip**. The song owns a list of definitions
/// (<see cref="Song.SampleClips"/>). Every clip on every lane that plays one of them is an
/// <i>instance</i> pointing at its <see cref="Id"/> (<see cref="LoopClip.SampleDefinitionId"/>).
///
/// <para>
/// The definition owns the shared part of the spec. Every instance takes it through
/// <see cref="SampleClipLinks.Resolve"/>. The fades (<see cref="SampleClipSource.FadeInTicks"/>,
/// <see cref="SampleClipSource.FadeOutTicks"/>, <see cref="SampleClipSource.FadeInShape"/>,
/// <see cref="SampleClipSource.FadeOutShape"/>) stay local to each clip.
/// <see cref="SampleClipLinks.Normalize"/> rebuilds the directory from an existing song's clips.
/// </para>
/// </summary>
public sealed class SampleClipDefinition
{
    /// <summary>The id instances reference (<see cref="LoopClip.SampleDefinitionId"/>).</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// The definition's shared source spec, with its fades reset. An instance's own
    /// <see cref="LoopClip.Sample"/> copy carries its local fades.
    /// </summary>
    public SampleClipSource Source { get; set; } = new();
}
