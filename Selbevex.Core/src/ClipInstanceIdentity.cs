using System;
using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>A clip instance's global identity (DAW-REDESIGN-PLAN.md §7): the resource it was made
/// from, so identical instances on different rows read as the same object. Host-neutral — the key
/// only ever <i>compares</i>, no host computes one externally.</summary>
/// <param name="Kind">Which space <paramref name="Id"/> names.</param>
/// <param name="Id">A pattern's id, a sample's definition id, a loop's id, or — when no source
/// link exists — the instance's own clip id (such a clip stands alone; nothing of the same
/// <paramref name="Kind"/> can match it).</param>
public readonly record struct ClipInstanceKey(ClipInstanceKind Kind, Guid Id);

/// <summary>The spaces a <see cref="ClipInstanceKey.Id"/> can name.</summary>
public enum ClipInstanceKind
{
    /// <summary>MIDI.</summary>
    Pattern,
    /// <summary>An audio definition — the imported sample.</summary>
    Sample,
    /// <summary>A seamless-loop project ("Better Audio").</summary>
    Loop,
    /// <summary>A clip with no source link — clip-unique, grouping nothing.</summary>
    Clip,
}

/// <summary>Resolves a clip's instance identity.</summary>
public static class ClipInstanceIdentity
{
    /// <summary>The dim a non-selected instance gets while another instance holds the
    /// selection (DAW-REDESIGN-PLAN.md §13.2).</summary>
    public const float DimmedOpacity = 0.9f;

    /// <summary>Everything an instance renders and edits in: MIDI, audio, loops and their
    /// better-versions (§9.2 — a lineage behaves as one instance).</summary>
    /// <param name="clip">The clip.</param>
    /// <returns>Its identity key.</returns>
    public static ClipInstanceKey KeyOf(LoopClip clip)
    {
        // A null clip throws here rather than falling through to a clip-unique key.
        ArgumentNullException.ThrowIfNull(clip);
        // The pattern link is tested first, so a clip carrying a PatternId keys as a pattern
        // whatever sample or loop fields it also has.
        if (clip.PatternId is { } patternId) return new ClipInstanceKey(ClipInstanceKind.Pattern, patternId);
        // A clip with a Sample never reaches the loop checks: without a definition id it keys on
        // its own clip id even if LoopId or BetterLoopId is set.
        if (clip.Sample is not null)
            return clip.SampleDefinitionId is { } definition
                ? new ClipInstanceKey(ClipInstanceKind.Sample, definition)
                : new ClipInstanceKey(ClipInstanceKind.Clip, clip.Id);   // §17 #8: no link → own id

        // §6.2: a Better Audio repitch links to BOTH — LinkedLoop to the Better
        // loop, BetterLoopId to the exact repitched take. Reference copies repeat the REPITCH,
        // so identity must follow the take; the canonical project (BetterRepitchTuning 0) has
        // BetterLoopId == LoopId and keys identically either way.
        if (clip.BetterLoopId is { } betterLoopId) return new ClipInstanceKey(ClipInstanceKind.Loop, betterLoopId);
        // With no loop link either, the key falls back to the clip's own id, so it matches no
        // other clip.
        return clip.LoopId is { } loopId
            ? new ClipInstanceKey(ClipInstanceKind.Loop, loopId)
            : new ClipInstanceKey(ClipInstanceKind.Clip, clip.Id);
    }

    /// <summary>The shared-selection dim (DAW-REDESIGN-PLAN.md §13.2): under an active
    /// selection — any instance selected — an un-selected instance dims to
    /// <see cref="DimmedOpacity"/>; no selection means full opacity.</summary>
    /// <param name="key">The instance.</param>
    /// <param name="selectedKeys">Every instance with any row selected, e.g. the pianoroll's
    /// cross-row selection (§20.3) or any kind's (§13.2).</param>
    /// <returns>The opacity.</returns>
    public static float OpacityFor(ClipInstanceKey key, IReadOnlySet<ClipInstanceKey> selectedKeys)
    {
        // An empty set means nothing is selected, so every instance stays at full opacity; the set
        // itself must not be null.
        if (selectedKeys.Count == 0 || selectedKeys.Contains(key)) return 1f;
        return DimmedOpacity;
    }
}
