using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>
/// A named moment in the song, such as a chorus entry, a solo point or a guitar change. A marker is
/// a point in time. A *section* is a marker that also defines a region. It is stored as a start
/// point plus a length rather than as a separate kind of object.
/// </summary>
public sealed class SongMarker
{
    /// <summary>Stable identity. Markers are matched by it rather than by their position in the list.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>User-owned label. Empty means "not yet named".</summary>
    public string Name { get; set; } = "";

    /// <summary>Position on the song's tempo grid, in song ticks.</summary>
    public int Tick { get; set; }

    /// <summary>Length in ticks for a section. 0 makes this a point marker. It is stored instead of an
    /// end tick so that moving a section's start point cannot silently resize it.</summary>
    public int LengthTicks { get; set; }

    /// <summary><c>0xAARRGGBB</c>, or 0 to use the colour from <see cref="SongMarkers.Palette"/>.
    /// The value is stored instead of an index into that palette, so a later change to the palette
    /// cannot recolour existing markers.</summary>
    public uint ColorArgb { get; set; }

    /// <summary>Whether this marker carries a region. It is derived rather than stored, so it can never
    /// disagree with <see cref="LengthTicks"/>.</summary>
    [JsonIgnore]
    public bool IsSection => LengthTicks > 0;

    /// <summary>The tick a section's region ends at, or <see cref="Tick"/> for a point marker.</summary>
    [JsonIgnore]
    public int EndTick => Tick + Math.Max(0, LengthTicks);

    /// <summary>
    /// Every field is a value type or an immutable string, so the copy shares nothing with the
    /// original. Keeping the Id lets an undo match the copy back to its marker.
    /// </summary>
    public SongMarker Clone() => new()
    {
        Id = Id, Name = Name, Tick = Tick, LengthTicks = LengthTicks, ColorArgb = ColorArgb,
    };
}

/// <summary>
/// Ordering, lookup and construction for the <see cref="Song.Markers"/> list.
/// </summary>
/// <remarks>
/// The list itself is kept in the author's order. Everything that needs markers *by* time asks here.
/// This is the one place that decides how a point marker and a section that begin at the same tick sort.
/// </remarks>
public static class SongMarkers
{
    /// <summary>
    /// How close, in ticks, counts as "at" a marker when stepping back to the previous one.
    /// </summary>
    public const int AtToleranceTicks = 12;

    /// <summary>The default palette. It is cycled by position in <see cref="Ordered"/> when a marker
    /// has no explicit colour.</summary>
    public static readonly uint[] Palette =
    [
        0xFFF0A35Eu, // orange
        0xFF5CC4E0u, // cyan
        0xFF9FD86Au, // green
        0xFFB18CF5u, // violet
        0xFFE8C95Au, // yellow
        0xFFEF8CC0u, // pink
        0xFF5FD6A8u, // teal
        0xFF7AA2FFu, // blue
    ];

    /// <summary>Markers in tick order. Where a point marker and a section start on the same tick,
    /// the section comes first. Remaining ties are broken by name, so the order (and therefore
    /// stepping) is stable and does not depend on the order the markers were added in.</summary>
    public static IReadOnlyList<SongMarker> Ordered(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        if (song.Markers is null || song.Markers.Count == 0)
            return Array.Empty<SongMarker>();
        // Each call builds a new list, so sorting never reorders song.Markers itself.
        return song.Markers
            .OrderBy(m => m.Tick)
            .ThenBy(m => m.IsSection ? 0 : 1)
            .ThenBy(m => m.Name, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>The first marker strictly after <paramref name="tick"/>, else <c>null</c>.</summary>
    public static SongMarker? Next(Song song, int tick)
        => Ordered(song).FirstOrDefault(m => m.Tick > tick);

    /// <summary>
    /// The last marker more than <see cref="AtToleranceTicks"/> before <paramref name="tick"/>, else
    /// <c>null</c>. Markers just behind the playhead are skipped, so stepping back from just past a
    /// marker goes to the one before it.
    /// </summary>
    public static SongMarker? Previous(Song song, int tick)
        => Ordered(song).LastOrDefault(m => m.Tick < tick - AtToleranceTicks);

    /// <summary>
    /// The section region containing <paramref name="tick"/>, else <c>null</c>.
    /// </summary>
    public static SongMarker? SectionAt(Song song, int tick)
        => Ordered(song).Where(m => m.IsSection && tick >= m.Tick && tick < m.EndTick)
                        .OrderBy(m => m.LengthTicks) // innermost wins if the author nests deliberately
                        .FirstOrDefault();

    /// <summary>
    /// What is under a click at <paramref name="tick"/>: a point marker first (the smaller target),
    /// falling back to a section whose start or end it lands on, else its interior.
    /// </summary>
    public static SongMarker? HitTest(Song song, int tick, int toleranceTicks, int labelTicks)
    {
        var ordered = Ordered(song);
        // Point markers win first. This is checked explicitly rather than left to the ordering,
        // because a section sorts ahead of a point marker that starts on the same tick.
        SongMarker? best = null;
        int bestDist = int.MaxValue;
        foreach (var m in ordered)
        {
            if (m.IsSection) continue;
            int d = Math.Abs(tick - m.Tick);
            bool underLabel = tick >= m.Tick && tick <= m.Tick + labelTicks;
            // A click up to labelTicks to the right of a marker hits it even beyond the tolerance.
            // For example, with tolerance 12 and label 200, a click at 1150 hits a marker at 1000.
            // The strict < keeps the earlier marker in order when two are equally close.
            if ((d <= toleranceTicks || underLabel) && d < bestDist) { best = m; bestDist = d; }
        }
        if (best is not null) return best;

        // Next come the section edges.
        foreach (var m in ordered)
        {
            if (!m.IsSection) continue;
            // The first section in tick order with an edge in range wins, not the one with the
            // closest edge.
            if (Math.Abs(tick - m.Tick) <= toleranceTicks || Math.Abs(tick - m.EndTick) <= toleranceTicks)
                return m;
        }
        // Last, the interior of a section.
        return SectionAt(song, tick);
    }

    /// <summary>
    /// Which edge of <paramref name="marker"/>, if any, sits on <paramref name="tick"/>.
    /// Negative means the start edge, positive the end edge and zero neither.
    /// </summary>
    public static int EdgeAt(SongMarker marker, int tick, int toleranceTicks)
    {
        ArgumentNullException.ThrowIfNull(marker);
        if (!marker.IsSection) return 0;
        int dStart = Math.Abs(tick - marker.Tick);
        int dEnd = Math.Abs(tick - marker.EndTick);
        // The end edge is tested first and wins ties. For example, section 100..110 with tolerance
        // 12 and a click at 105 gives +1.
        if (dEnd <= toleranceTicks && dEnd <= dStart) return +1;
        if (dStart <= toleranceTicks) return -1;
        return 0;
    }

    /// <summary>
    /// A default name for a new marker, such as "Marker 3" or "Section 2", that collides with no name
    /// already in the song. Names are only labels, so this uniqueness is a convenience and nothing
    /// enforces it.
    /// </summary>
    public static string DefaultName(Song song, bool section)
    {
        ArgumentNullException.ThrowIfNull(song);
        string stem = section ? "Section " : "Marker ";
        // Case-insensitive, so an existing "marker 1" also blocks "Marker 1".
        var taken = new HashSet<string>(
            (song.Markers ?? new List<SongMarker>()).Select(m => m.Name), StringComparer.CurrentCultureIgnoreCase);
        // The loop always ends, because at most Count names are taken and one of 1..Count+1 must
        // be free.
        for (int n = 1; ; n++)
        {
            var candidate = stem + n.ToString(System.Globalization.CultureInfo.CurrentCulture);
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    /// <summary>The marker's own colour, or else the <see cref="Palette"/> entry for its position in
    /// <see cref="Ordered"/>.</summary>
    public static uint ColourFor(Song song, SongMarker marker)
    {
        ArgumentNullException.ThrowIfNull(song);
        ArgumentNullException.ThrowIfNull(marker);
        // Zero is reserved for "use the palette", so fully transparent black can never be kept as
        // an explicit colour.
        if (marker.ColorArgb != 0) return marker.ColorArgb;
        var ordered = Ordered(song);
        int index = 0;
        // A marker not found in the song falls back to index 0. Because the index is its position
        // in Ordered, adding an earlier marker shifts the default colour of later ones.
        for (int i = 0; i < ordered.Count; i++) if (ordered[i].Id == marker.Id) { index = i; break; }
        return Palette[index % Palette.Length];
    }

    /// <summary>A value snapshot of the list, made of independent clones of each marker.</summary>
    public static List<SongMarker> Snapshot(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        return (song.Markers ?? new List<SongMarker>()).Select(m => m.Clone()).ToList();
    }

    /// <summary>
    /// Returns copies of the markers with every tick at or after <paramref name="fromTick"/> shifted
    /// by <paramref name="deltaTicks"/>. Ticks before it are left alone.
    ///
    /// For a deletion (negative delta), a point marker strictly inside the removed region is dropped,
    /// and so is a section that lies wholly inside it. A start or end that falls inside the removed
    /// region is clamped to the gap start. A surviving section keeps a length of at least one tick.
    /// </summary>
    public static List<SongMarker> Rippled(Song song, int fromTick, int deltaTicks)
    {
        // For a deletion the removed span runs from gapStart up to fromTick. For example, fromTick
        // 960 and delta -480 give gapStart 480, so tick 600 clamps to 480 and tick 1000 moves to
        // 520. For an insertion the gap is just fromTick.
        int gapStart = deltaTicks < 0 ? fromTick + deltaTicks : fromTick;
        int Shift(int t) => t < fromTick
            ? (deltaTicks < 0 && t > gapStart ? gapStart : t)
            : t + deltaTicks;
        var result = new List<SongMarker>();
        // Working on the Snapshot clones leaves song.Markers untouched, and each copy keeps its
        // Id.
        foreach (var m in Snapshot(song))
        {
            bool swallowed = deltaTicks < 0 && m.Tick > gapStart && m.EndTick < fromTick;
            // This also drops a section that starts exactly on gapStart, which the strict test on
            // the line above would keep.
            bool startEnclosed = deltaTicks < 0 && m.IsSection && m.Tick >= gapStart && m.EndTick <= fromTick;
            if (swallowed || startEnclosed) continue;
            int newStart = Shift(m.Tick);
            if (m.IsSection)
            {
                // The end moves the same way as the start, and the section never collapses to a point.
                m.LengthTicks = Math.Max(1, Shift(m.EndTick) - newStart);
            }
            // Tick is assigned only after the length is worked out, because EndTick reads the old
            // Tick. Setting it earlier would shift the end twice. For example, section 600..1200
            // with the deletion above becomes 480..720, a length of 240.
            m.Tick = newStart;
            result.Add(m);
        }
        return result;
    }
}
