/*
 * Works out the vertical pitch span to display for a set of patterns. The channel overload
 * collects each distinct pattern its clips refer to, skipping ids not in the given list, and hands
 * them to the second overload. That overload folds every note's written pitch and its sounding
 * range from BendCurve, and pads the result only when bends reach past the written pitches.
 */
namespace Selbevex.Core;

/// <summary>The vertical pitch range a channel's patterns use, rendered bends included.</summary>
public static class ChannelPitchRangeMath
{
	public const float HeadroomRows = 3f;

	public static (float Bottom, float Top) ComputePitchRange(Channel channel, IReadOnlyList<Pattern> patterns)
	{
		var used = new List<Pattern>();
		var seen = new HashSet<Guid>();
		foreach (LoopClip clip in channel.Clips)
		{
			// A pattern used by several clips is counted once.
			if (clip.PatternId is Guid id && seen.Add(id) && FindPattern(patterns, id) is Pattern p)
			{
				used.Add(p);
			}
		}
		return ComputePitchRange(used);
	}

	public static (float Bottom, float Top) ComputePitchRange(IEnumerable<Pattern> patterns)
	{
		float min = float.MaxValue, max = float.MinValue, minRow = float.MaxValue, maxRow = float.MinValue;
		foreach (Pattern p in patterns)
		{
			foreach (Note n in p.Notes)
			{
				(float from, float to) = BendCurve.SoundingRange(n);
				min = Math.Min(min, from);
				max = Math.Max(max, to);
				minRow = Math.Min(minRow, n.Pitch);
				maxRow = Math.Max(maxRow, n.Pitch);
			}
		}
		// No notes at all leaves min above max, so a fixed single-pitch range is returned.
		if (min > max)
		{
			return (60, 60);
		}
		// Example: notes written at 60 and 64 with a bend reaching 67 give span 7, headroom 0.875,
		// so (59.125, 67.875).
		if (min < minRow || max > maxRow)
		{
			float headroom = BendHeadroom(max - min);
			return (min - headroom, max + headroom);
		}
		return (min, max);
	}

	/// <summary>
	/// Span over eight, kept between 0.5 and 3 rows: a span of 2 gives 0.5, a span of 40 gives 3.
	/// </summary>
	public static float BendHeadroom(float span) => Math.Clamp(span / 8f, 0.5f, HeadroomRows);

	private static Pattern? FindPattern(IReadOnlyList<Pattern> patterns, Guid id)
	{
		for (int i = 0; i < patterns.Count; i++)
		{
			if (patterns[i].Id == id)
			{
				return patterns[i];
			}
		}
		return null;
	}
}
