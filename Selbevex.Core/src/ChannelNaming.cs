/*
 * Builds the labels shown or spoken for channels. ShortName drops everything up to the last pack
 * separator, NextNumbered scans existing names for the highest number after a stem, and Spoken
 * falls back from the custom name to the short name and then to a fixed word.
 */
namespace Selbevex.Core;

public static class ChannelNaming
{
	public const string PackTypeSeparator = " / ";

	public static string ShortName(string name)
	{
		string value = (name ?? "").Trim();
		// The last separator is used, so "A / B / Piano" shortens to "Piano".
		int split = value.LastIndexOf(PackTypeSeparator, StringComparison.Ordinal);
		if (split < 0)
		{
			return value;
		}

		string instrument = value[(split + PackTypeSeparator.Length)..].Trim();
		// If the part after the separator is blank, the whole trimmed name is kept rather than
		// returning an empty label.
		return instrument.Length > 0 ? instrument : value;
	}

	public static string NextNumbered(IEnumerable<Channel> channels, string stem)
	{
		ArgumentNullException.ThrowIfNull(channels);
		string prefix = stem + " ";
		int highest = 0;
		foreach (Channel channel in channels)
		{
			string label = (channel.Name ?? "").Trim();
			// NumberStyles.None accepts plain digits only, so "Bass 12" counts while "Bass -1",
			// "Bass 2b" and numbers too large for int are ignored.
			if (label.StartsWith(prefix, StringComparison.Ordinal)
				&& int.TryParse(label.AsSpan(prefix.Length), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int number))
			{
				highest = Math.Max(highest, number);
			}
		}
		// Gaps are not reused: with "Bass 1" and "Bass 3" present the result is "Bass 4", and with
		// no match it is "Bass 1".
		return prefix + (highest + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
	}

	public static string Spoken(Channel channel)
	{
		ArgumentNullException.ThrowIfNull(channel);
		string custom = (channel.CustomName ?? "").Trim();
		if (custom.Length > 0)
		{
			return custom;
		}

		string shortened = ShortName(channel.Name);
		if (shortened.Length > 0)
		{
			return shortened;
		}

		return channel.IsMaster ? "Master" : "the channel";
	}
}
