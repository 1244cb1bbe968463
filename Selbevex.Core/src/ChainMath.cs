namespace Selbevex.Core;

// Stable, device-independent port ids for the chain, plus the chain's default wiring and device lookups.

public static class ChainMath
{
	/// <summary>
	/// Note ports name both ends of a note wire. The source side has a null FromModuleId, and the
	/// generator's target port uses the same id.
	/// </summary>
	public const string NotesPitchPort = "pitch";
	public const string NotesGatePort = "gate";
	public const string NotesTriggerPort = "trigger";
	public const string NotesVelocityPort = "velocity";
	public const string NotesOffsetPort = "noteOffset";
	public const string NotesLengthPort = "noteLength";
	public const string NotesSlidePort = "slide";

	public const string BusInLeftPort = "inL";
	public const string BusInRightPort = "inR";
	public const string DefOutLeftPort = "outL";
	public const string DefOutRightPort = "outR";

	/// <summary>
	/// These prefixes keep custom and parameter port ids apart from the fixed ids above. Each is
	/// followed by a 32-digit hex Guid in "N" format (no hyphens), and the parsers accept only that
	/// exact form.
	/// </summary>
	private const string CustomPrefix = "x:";
	private const string ParamPrefix = "p:";

	public static string CustomPortId(Guid portId) => CustomPrefix + portId.ToString("N");

	public static bool TryParseCustomPortId(string portId, out Guid id)
	{
		id = Guid.Empty;
		return portId.StartsWith(CustomPrefix, StringComparison.Ordinal)
			&& Guid.TryParseExact(portId.AsSpan(CustomPrefix.Length), "N", out id);
	}

	public static string ParamPortId(Guid componentId, string portId) => ParamPrefix + componentId.ToString("N") + ":" + portId;

	public static bool TryParseParamPortId(string portId, out Guid componentId, out string innerPortId)
	{
		componentId = Guid.Empty;
		innerPortId = "";
		if (!portId.StartsWith(ParamPrefix, StringComparison.Ordinal))
		{
			return false;
		}
		// The search starts after the prefix so the prefix's own colon is skipped. An "N" Guid
		// holds no colon, so the first colon found ends the Guid. Everything after it, colons
		// included, is the inner port. Example: "p:" + 32 hex digits + ":cutoff" gives inner port
		// "cutoff".
		int colon = portId.IndexOf(':', ParamPrefix.Length);
		if (colon < 0 || !Guid.TryParseExact(portId.AsSpan(ParamPrefix.Length, colon - ParamPrefix.Length), "N", out componentId))
		{
			return false;
		}
		innerPortId = portId[(colon + 1)..];
		// A trailing colon with nothing after it is rejected.
		return innerPortId.Length > 0;
	}

	/// <summary>Which sequencer fronts a channel's note chain.</summary>
	public static PatternEditorKind ChannelPatternEditor(Channel channel)
	{
		// The first generator in chain order decides. A chain with no generator falls back to the
		// piano roll.
		foreach (ChainDevice device in channel.Chain)
		{
			if (device.Kind == ChainDeviceKind.Generator)
			{
				return device.PatternEditor;
			}
		}
		return PatternEditorKind.PianoRoll;
	}
	/// <summary>The default flow: the four core note wires into every generator (the optional note wires are
	/// added only when the generator already consumes them), and each device's audio out into the first
	/// effect after it in the chain, or into the bus when there is none.</summary>
	public static List<Wire> DefaultFlowWires(IReadOnlyList<ChainDevice> chain)
	{
		var wires = new List<Wire>();
		for (int i = 0; i < chain.Count; i++)
		{
			ChainDevice device = chain[i];
			if (device.Kind == ChainDeviceKind.Generator)
			{
				wires.Add(new Wire { FromPortId = NotesPitchPort, ToModuleId = device.Id, ToPortId = NotesPitchPort });
				wires.Add(new Wire { FromPortId = NotesGatePort, ToModuleId = device.Id, ToPortId = NotesGatePort });
				wires.Add(new Wire { FromPortId = NotesTriggerPort, ToModuleId = device.Id, ToPortId = NotesTriggerPort });
				wires.Add(new Wire { FromPortId = NotesVelocityPort, ToModuleId = device.Id, ToPortId = NotesVelocityPort });
				if (ConsumesNoteOffset(device))
				{
					wires.Add(new Wire { FromPortId = NotesOffsetPort, ToModuleId = device.Id, ToPortId = NotesOffsetPort });
				}
				if (ConsumesNoteLength(device))
				{
					wires.Add(new Wire { FromPortId = NotesLengthPort, ToModuleId = device.Id, ToPortId = NotesLengthPort });
				}
				if (ConsumesNoteSlide(device))
				{
					wires.Add(new Wire { FromPortId = NotesSlidePort, ToModuleId = device.Id, ToPortId = NotesSlidePort });
				}
			}
			// Only effects take audio input, so a generator never feeds another generator. The
			// last device's outputs go to the bus through a null ToModuleId.
			ChainDevice? next = NextAudioConsumer(chain, i);
			wires.Add(new Wire
			{
				FromModuleId = device.Id,
				FromPortId = DefOutLeftPort,
				ToModuleId = next?.Id,
				ToPortId = BusInLeftPort
			});
			wires.Add(new Wire
			{
				FromModuleId = device.Id,
				FromPortId = DefOutRightPort,
				ToModuleId = next?.Id,
				ToPortId = BusInRightPort
			});
		}
		return wires;
	}

	public static bool ConsumesNoteOffset(ChainDevice? device)
	{
		if (device == null)
		{
			return false;
		}
		foreach (Wire wire in device.Wires)
		{
			if (wire.FromModuleId == null && string.Equals(wire.FromPortId, NotesOffsetPort, StringComparison.Ordinal))
			{
				return true;
			}
		}
		return false;
	}

	public static bool ConsumesNoteSlide(ChainDevice? device)
	{
		if (device == null)
		{
			return false;
		}
		foreach (Wire wire in device.Wires)
		{
			if (wire.FromModuleId == null && string.Equals(wire.FromPortId, NotesSlidePort, StringComparison.Ordinal))
			{
				return true;
			}
		}
		return false;
	}

	public static bool ConsumesNoteLength(ChainDevice? device)
	{
		if (device == null)
		{
			return false;
		}
		foreach (Wire wire in device.Wires)
		{
			if (wire.FromModuleId == null && string.Equals(wire.FromPortId, NotesLengthPort, StringComparison.Ordinal))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>The device the bus currently hears: the first effect in the chain, or null (the bus).</summary>
	public static ChainDevice? FirstAudioConsumer(IReadOnlyList<ChainDevice> chain)
		=> NextAudioConsumer(chain, -1);

	/// <summary>The first effect after position <paramref name="index"/>, or null.</summary>
	public static ChainDevice? NextAudioConsumer(IReadOnlyList<ChainDevice> chain, int index)
	{
		for (int i = index + 1; i < chain.Count; i++)
		{
			if (chain[i].Kind == ChainDeviceKind.Effect)
			{
				return chain[i];
			}
		}
		return null;
	}

	public static bool IsStandardFlowWire(IReadOnlyList<ChainDevice> chain, Wire wire)
	{
		// A wire with a scale range never counts as standard.
		if (wire.ScaleMin != null || wire.ScaleMax != null)
		{
			return false;
		}
		// Only top-level devices are looked up, so a wire touching a nested device is never
		// standard.
		ChainDevice? fromDevice = FindDevice(chain, wire.FromModuleId);
		ChainDevice? toDevice = FindDevice(chain, wire.ToModuleId);
		// A null source module means the channel's note source.
		if (wire.FromModuleId == null)
		{
			return toDevice != null
				&& toDevice.Kind == ChainDeviceKind.Generator
				&& wire.FromPortId is NotesPitchPort or NotesGatePort or NotesTriggerPort or NotesVelocityPort or NotesOffsetPort
					or NotesLengthPort or NotesSlidePort
				&& string.Equals(wire.ToPortId, wire.FromPortId, StringComparison.Ordinal);
		}
		if (fromDevice == null)
		{
			return false;
		}
		bool portsMatch = (wire.FromPortId == DefOutLeftPort && wire.ToPortId == BusInLeftPort)
			|| (wire.FromPortId == DefOutRightPort && wire.ToPortId == BusInRightPort);
		if (wire.ToModuleId == null)
		{
			return portsMatch; // into the bus
		}
		// Any effect in the chain qualifies as the target, not only the next one after the source.
		return toDevice != null && toDevice.Kind == ChainDeviceKind.Effect && portsMatch;
	}

	/// <summary>
	/// A null song or an unknown channel yields false.
	/// </summary>
	public static bool HasDevice(Song song, Guid channelId, Guid deviceId)
		=> DeviceById(song?.Channels.Find(c => c.Id == channelId)?.Chain, deviceId) != null;

	/// <summary>The chain device with this id, searched recursively through each device's sub-devices and
	/// its components' own nested chains, depth-first in chain order.</summary>
	public static ChainDevice? DeviceById(IReadOnlyList<ChainDevice>? chain, Guid id)
	{
		if (chain == null)
		{
			return null;
		}
		foreach (ChainDevice device in chain)
		{
			if (device.Id == id)
			{
				return device;
			}
			// The search order is the device itself, then its sub-devices, then its components'
			// chains. When ids repeat, the first hit in this order wins.
			ChainDevice? nested = DeviceById(device.SubDevices, id);
			if (nested != null)
			{
				return nested;
			}
			foreach (ModuleInstance component in device.Components)
			{
				if (component.Chain.Count > 0)
				{
					ChainDevice? inCell = DeviceById(component.Chain, id);
					if (inCell != null)
					{
						return inCell;
					}
				}
			}
		}
		return null;
	}

	/// <summary>The ancestry chain from the outer device down to the device with the given id (inclusive),
	/// or null when no such device exists. Walks the sub-devices and components' own chains.</summary>
	public static List<ChainDevice>? PathTo(ChainDevice? outer, Guid id)
	{
		if (outer == null)
		{
			return null;
		}
		var path = new List<ChainDevice> { outer };
		if (outer.Id == id)
		{
			return path;
		}
		return Descend(outer, id, path) ? path : null;
	}

	private static bool Descend(ChainDevice device, Guid id, List<ChainDevice> path)
	{
		foreach (ChainDevice child in Children(device))
		{
			path.Add(child);
			if (child.Id == id || Descend(child, id, path))
			{
				return true;
			}
			// Backtracking here leaves the list holding exactly the ancestry from outer to the
			// match on success.
			path.RemoveAt(path.Count - 1);
		}
		return false;
	}

	/// <summary>Every device that hangs off the outer device (its sub-devices and components' own chains),
	/// each with its full ancestry from the outer device, in document order. The outer device itself
	/// is not included.</summary>
	public static List<List<ChainDevice>> DescendantPaths(ChainDevice? outer)
	{
		var found = new List<List<ChainDevice>>();
		if (outer != null)
		{
			Collect(outer, new List<ChainDevice> { outer }, found);
		}
		return found;
	}

	private static void Collect(ChainDevice device, List<ChainDevice> path, List<List<ChainDevice>> found)
	{
		foreach (ChainDevice child in Children(device))
		{
			path.Add(child);
			// The path is copied because the same list keeps changing as the walk goes on.
			found.Add(new List<ChainDevice>(path));
			Collect(child, path, found);
			path.RemoveAt(path.Count - 1);
		}
	}

	// The children walk DeviceById uses, deduplicated by id (a device reachable twice is listed once).
	private static IEnumerable<ChainDevice> Children(ChainDevice device)
	{
		// Deduplication is per parent only. A device under two different parents is yielded under
		// each.
		var seen = new HashSet<Guid>();
		foreach (ChainDevice d in device.SubDevices)
		{
			if (seen.Add(d.Id))
			{
				yield return d;
			}
		}
		foreach (ModuleInstance component in device.Components)
		{
			foreach (ChainDevice d in component.Chain)
			{
				if (seen.Add(d.Id))
				{
					yield return d;
				}
			}
		}
	}

	// The top-level chain device with this id, or null.
	private static ChainDevice? FindDevice(IReadOnlyList<ChainDevice> chain, Guid? id)
	{
		if (id == null)
		{
			return null;
		}
		foreach (ChainDevice device in chain)
		{
			if (device.Id == id.Value)
			{
				return device;
			}
		}
		return null;
	}
}
