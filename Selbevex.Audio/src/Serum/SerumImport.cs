/*
 * Converts a saved Serum state into a Bifrost chain device and writes a plain-language account of
 * the conversion. Convert reads the patch, has BifrostWriter build a definition and a report,
 * optionally compresses the wavetables, builds and labels the device, then calls Describe.
 * Describe fills Lines from the patch and the report: an opening line, wavetable lines, and one
 * flagged summary that gathers clamps, a named noise sample, dropped parameters, dropped routings
 * and reader inconsistencies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio.Serum;

/// <summary>
/// The whole trade in one call: a Serum state to a <see cref="ChainDevice"/> of Bifrost, and what was lost.
/// </summary>
public sealed class SerumImport {
	public required ChainDevice Device { get; init; }
	public required SerumPatch Patch { get; init; }
	public required ConversionReport Report { get; init; }
	/// <summary>What the conversion did and what it lost, one line each; the flag marks a line about a loss or approximation.</summary>
	public List<(string Text, bool AlignedTodo)> Lines { get; } = new();

	/// <summary>
	/// A saved Serum patch as the Bifrost device that replaces it, or <c>null</c> when the file is not one.
	/// </summary>
	/// <param name="compress">Whether the device's wavetables are stored compressed.</param>
	public static SerumImport? Convert(byte[] state, bool compress = true) {
		// If Read returns null, the import ends with null before any conversion.
		var patch = SerumStateReader.Read(state, "");
		if (patch is null) return null;
		var report = BifrostWriter.Convert(patch);
		// Runs before DeviceFromDefinition, so the device is built from the compressed definition.
		if (compress) ImportedWavetableCodec.CompressTables(report.Definition);
		var device = ModuleRegistry.DeviceFromDefinition(report.Definition);
		// These identity fields are set after construction; each call gets a fresh Guid, so
		// importing the same bytes twice yields two distinct devices.
		device.SourceDefinitionId = BifrostModule.DefinitionId;
		device.Id = Guid.NewGuid();
		device.Name = "Bifrost";
		device.Kind = ChainDeviceKind.Instrument;
		var result = new SerumImport { Device = device, Patch = patch, Report = report };
		// Describe reads Patch and Report, so it can only run once the initializer has set them.
		result.Describe();
		return result;
	}

	void Describe() {
		// Whitespace-only names and authors count as absent; a name of " Pad " becomes "Pad" in
		// quotes.
		var name = Patch.PresetName.Trim().Length > 0 ? '"' + Patch.PresetName.Trim() + '"' : "its patch";
		var author = Patch.Author.Trim().Length > 0 ? " by " + Patch.Author.Trim() : "";
		Lines.Add(($"Replaced Serum with Bifrost, converting {name}{author}. " +
			"An interpretation, not a copy: Serum's filter models, effects and modulation depths are approximated.", false));
		// Collects every loss for the single summary line. DescribeTables writes straight to
		// Lines, so table lines land between the opening line and the summary.
		var reported = new List<string>();
		DescribeTables();
		reported.AddRange(Clamps());
		// The noise sample is reported only when it is named, Osc N On is at or above 0.5, and
		// Noise Level is above zero.
		var noises = !string.IsNullOrWhiteSpace(Patch.NoiseSample) && IsOn("Osc N On") && Patch.Norm("Noise Level", 0) > 0;
		if (noises) reported.Add($"the noise oscillator, which plays Serum's sample \"{Leaf(Patch.NoiseSample!)}\" (the project only names it)");
		// Dropped parameters are grouped by section name, and the groups are ordered by their
		// lowest parameter index.
		foreach (var group in Report.DroppedParameters.GroupBy(i => SerumSections.Of(i).Name).OrderBy(g => g.Min())) {
			// When the noise line was added, the group in the same section as parameter 27 is left
			// out.
			if (noises && group.Key == SerumSections.Of(27).Name) continue;
			var count = group.Count();
			// Up to three dropped settings are named by title; four or more are only counted, as
			// in "(5 settings)".
			reported.Add(count <= 3
				? $"{group.Key} ({string.Join(", ", group.Select(i => Patch.Parameters[i].Title))})"
				: $"{group.Key} ({count} settings)");
		}
		if (Report.DroppedRoutings.Count > 0) {
			// Lists the first six routings and counts the rest, so nine routings read as six names
			// then "and 3 more".
			var listed = string.Join(", ", Report.DroppedRoutings.Take(6)) +
				(Report.DroppedRoutings.Count > 6 ? $" and {Report.DroppedRoutings.Count - 6} more" : "");
			reported.Add($"{Report.DroppedRoutings.Count} modulation routing{(Report.DroppedRoutings.Count == 1 ? "" : "s")} " +
				$"Bifrost cannot carry ({listed})");
		}
		foreach (var inconsistency in SerumStateReader.Inconsistencies(Patch))
			reported.Add(inconsistency);
		// The count is of summary entries, not of parameters; when nothing was reported, no
		// summary line is added.
		if (reported.Count > 0)
			Lines.Add(($"What the Bifrost version leaves out or approximates ({reported.Count}): " + string.Join("; ", reported) + ".", true));
	}

	void DescribeTables() {
		string Stand(TableChoice t) {
			var arrow = t.Why.IndexOf("-> ", StringComparison.Ordinal);
			// Uses the text after the first "-> " in Why only when the choice is confident and the
			// arrow exists; for example, Why "x -> saw" gives "saw".
			return !t.Confident || arrow < 0 ? "the analogue shape morph, a default rather than a match" : t.Why[(arrow + 3)..];
		}
		var embedded = new List<string>();
		// Only the first two tables are considered, as Osc A and Osc B in that order.
		for (var i = 0; i < Report.Tables.Count && i < 2; i++) {
			var osc = i == 0 ? "Osc A" : "Osc B";
			if (!IsOn(osc + " On")) continue;
			var table = Report.Tables[i];
			if (table.EmbeddedFrames > 0)
				embedded.Add($"{osc}'s ({table.EmbeddedFrames} frame{(table.EmbeddedFrames == 1 ? "" : "s")})");
			else if (table.SerumTable.Length > 0)
				Lines.Add(($"{osc}'s wavetable \"{Leaf(table.SerumTable)}\" is one of Serum's own files, which the project " +
					$"only names, so Bifrost plays a generated stand-in: {Stand(table)}.", true));
			else
				Lines.Add(($"{osc}'s wavetable is neither carried nor named by the saved patch, so Bifrost plays a " +
					$"generated stand-in: {Stand(table)}.", true));
		}
		// All embedded tables share one unflagged line, as in "Osc A's (256 frames) and Osc B's (1
		// frame)".
		if (embedded.Count > 0)
			Lines.Add(("The saved patch carries its own wavetables, and Bifrost plays them: " + string.Join(" and ", embedded) + ".", false));
	}

	/// <summary>
	/// This is an iterator, so its checks run only when AddRange enumerates it, which happens after
	/// DescribeTables.
	/// </summary>
	IEnumerable<string> Clamps() {
		if (IsOn("Filter On")) {
			var cutoff = Patch.Plain("Fil Cutoff");
			// Checked only while the filter is on; the "0.#" format prints 12f as "12".
			if (cutoff > 12000)
				yield return $"the filter cutoff is {cutoff.ToString("0", CultureInfo.InvariantCulture)} Hz, above Bifrost's {12f.ToString("0.#", CultureInfo.InvariantCulture)} kHz, and sits at the top";
			var type = Patch.Text("Fil Type");
			if (!PlainFilter(type))
				yield return $"Serum's \"{type}\" filter has no Bifrost model; only its direction (low, high, band or notch) is kept";
		}
		foreach (var osc in new[] { "A", "B" }) {
			if (!IsOn("Osc " + osc + " On")) continue;
			var voices = Patch.Plain(osc + " Unison");
			// Only voice counts above 7 are reported, and oscillators that are switched off are
			// skipped.
			if (voices > 7)
				yield return $"Osc {osc}'s {voices.ToString("0", CultureInfo.InvariantCulture)}-voice unison narrows " +
					$"to Bifrost's {7f.ToString("0", CultureInfo.InvariantCulture)}";
		}
		foreach (var note in Report.Notes)
			yield return note;
		// Picks report lines whose Verdict contains "clamped", matched case-sensitively.
		foreach (var line in Report.Lines)
			if (line.Verdict.Contains("clamped", StringComparison.Ordinal))
				yield return $"{line.Serum} {line.SerumValue} is past Bifrost's range and clamped to {line.BifrostValue}";
	}

	/// <summary>
	/// Matches by prefix, so the EQ types whose names start with Low, Band or High also count as
	/// plain, while Peak, LH, Cmb and the rest do not.
	/// </summary>
	static bool PlainFilter(string type) => type.StartsWith("MG Low", StringComparison.Ordinal) || type.StartsWith("Low ", StringComparison.Ordinal)
		|| type.StartsWith("High ", StringComparison.Ordinal) || type.StartsWith("Band ", StringComparison.Ordinal) || type.StartsWith("Notch ", StringComparison.Ordinal);

	/// <summary>
	/// When Find returns null, the lifted comparison yields false, so the toggle counts as off.
	/// </summary>
	bool IsOn(string toggle) => Patch.Find(toggle)?.Normalized >= 0.5;
	/// <summary>
	/// Backslashes become slashes so Windows-style paths split too; "Tables\Growl.WAV" gives
	/// "Growl", because the .wav check ignores case.
	/// </summary>
	static string Leaf(string path) {
		var file = path.Replace('\\', '/');
		var at = file.LastIndexOf('/');
		if (at >= 0) file = file[(at + 1)..];
		return file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? file[..^4] : file;
	}
}

/// <summary>
/// One Serum parameter's mapping onto a Bifrost setting.
/// </summary>
/// <param name="Serum">The parameter's Serum title.</param>
/// <param name="Bifrost">The block and the setting, where the parameter lands.</param>
/// <param name="ToValue">The parameter's value converted to the setting's own units.</param>
public sealed record MapEntry(string Serum, string Bifrost, Fidelity Fidelity,
	Func<SerumPatch, float> ToValue, string Note = "");
