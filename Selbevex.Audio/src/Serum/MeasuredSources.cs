/*
 * Holds a fixed lookup table that pairs Serum modulation-source ids with a source kind and an
 * instance number. Each entry carries a note of the measurement behind it: how far the target
 * moved under that source, and how far the strongest other source moved it.
 */
namespace Selbevex.Audio.Serum;

/// <summary>
/// The modulation sources whose Serum ids were measured, each with what moved and the next best candidate.
/// </summary>
public static class MeasuredSources {
	/// <summary>
	/// Entries are not ordered by their first number (3 and 4 come before 1), and the numbers 2 and
	/// 14 to 23 have no entry, so look entries up by value rather than by position. The third
	/// number matches the number in the note's source name, and it is 0 for Mod Wheel and Velocity.
	/// </summary>
	public static readonly SerumSourceId[] Table = new SerumSourceId[] {
		new( 3, SourceKind.Env2,     2, "moved 0.5161 by Env 2 attack, next best Macro 1 0.0000; state-loaded attack probe"),
		new( 4, SourceKind.Env3,     3, "moved 0.5161 by Env 3 attack, next best Macro 1 0.0000; state-loaded attack probe"),
		new( 1, SourceKind.ModWheel, 0, "moved 2.5786 by Mod Wheel, next best Velocity 0.1381"),
		new( 5, SourceKind.Lfo,      1, "moved 0.0022 by LFO 1 rate, next best Macro 1 0.0000"),
		new( 6, SourceKind.Lfo,      2, "moved 0.0046 by LFO 2 rate, next best Macro 1 0.0000"),
		new( 7, SourceKind.Lfo,      3, "moved 0.0045 by LFO 3 rate, next best Macro 1 0.0000"),
		new( 8, SourceKind.Lfo,      4, "moved 0.0063 by LFO 4 rate, next best Macro 1 0.0000"),
		new( 9, SourceKind.Lfo,      5, "moved 0.0100 by LFO 5 rate, next best Macro 1 0.0000"),
		new(10, SourceKind.Lfo,      6, "moved 0.0100 by LFO 6 rate, next best Macro 1 0.0000"),
		new(11, SourceKind.Lfo,      7, "moved 0.0100 by LFO 7 rate, next best Macro 1 0.0000"),
		new(12, SourceKind.Lfo,      8, "moved 0.0100 by LFO 8 rate, next best Macro 1 0.0000"),
		new(13, SourceKind.Velocity, 0, "moved 0.6203 by Velocity, next best Macro 1 0.0000"),
		new(24, SourceKind.Macro,    1, "moved 2.5786 by Macro 1, next best Macro 2 0.1381"),
		new(25, SourceKind.Macro,    2, "moved 2.5786 by Macro 2, next best Macro 3 0.1381"),
		new(26, SourceKind.Macro,    3, "moved 2.5786 by Macro 3, next best Macro 4 0.1381"),
		new(27, SourceKind.Macro,    4, "moved 2.5786 by Macro 4, next best Mod Wheel 0.1381"),
	};
}
