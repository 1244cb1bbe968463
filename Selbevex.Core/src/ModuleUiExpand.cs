/*
 * Flattens a layout's element tree depth-first, parents before children, adding the ancestors' X
 * and Y so every position becomes absolute, then rewrites component slots that start with "$"
 * against the given device.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Core;

public static class ModuleUiExpand
{
	public sealed class Expanded
	{
		public required UiElementSpec Spec { get; init; }
	}

	public static List<Expanded> Expand(ModuleUiLayout layout, ChainDevice device = null)
	{
		var result = new List<Expanded>();
		if (layout == null) return result;

		foreach (UiElementSpec root in layout.Elements)
			ExpandOne(root, 0f, 0f, result);
		for (int i = 0; i < result.Count; i++)
			result[i] = new Expanded { Spec = Rebase(result[i].Spec, device) };
		return result;
	}

	private static void ExpandOne(UiElementSpec spec, float offsetX, float offsetY, List<Expanded> into)
	{
		into.Add(new Expanded { Spec = Shifted(spec, offsetX, offsetY) });
		foreach (UiElementSpec child in spec.Children)
			ExpandOne(child, offsetX + spec.X, offsetY + spec.Y, into);
	}

	private static UiElementSpec Shifted(UiElementSpec spec, float dx, float dy)
	{
		// With a zero offset the same instance comes back, so roots stay shared with the layout
		// unless Rebase copies them.
		if (dx == 0f && dy == 0f) return spec;
		var s = spec.Copy();
		s.X = spec.X + dx;
		s.Y = spec.Y + dy;
		return s;
	}

	public static string ResolveSlot(string slot, ChainDevice item)
	{
		// A bare "$" or "$." means the device's target type. "$Name" picks the first component
		// with that name, ignoring case, and the slot stays unchanged if none matches.
		if (item == null || string.IsNullOrEmpty(slot) || !slot.StartsWith("$", StringComparison.Ordinal))
			return slot;
		string rest = slot.Substring(1).TrimStart('.');
		if (rest.Length == 0) return PresetMath.ResolveTargetTypeId(item);
		ModuleInstance comp = item.Components
			.FirstOrDefault(c => string.Equals(c.Name, rest, StringComparison.OrdinalIgnoreCase));
		if (comp == null) return slot;
		return PresetMath.SlotKey(comp.ModuleTypeId, OccurrenceOf(item, comp));
	}

	public static UiElementSpec Rebase(UiElementSpec spec, ChainDevice item)
	{
		if (item == null || !spec.ComponentSlot.StartsWith("$", StringComparison.Ordinal))
			return spec;
		var copy = spec.Copy();
		copy.ComponentSlot = ResolveSlot(spec.ComponentSlot, item);
		return copy;
	}

	/// <summary>
	/// Counts the earlier components that share this one's ModuleTypeId, so with types X, Y, X the
	/// third component yields 1.
	/// </summary>
	private static int OccurrenceOf(ChainDevice device, ModuleInstance component)
	{
		int index = 0;
		foreach (ModuleInstance comp in device.Components)
		{
			if (ReferenceEquals(comp, component)) return index;
			if (string.Equals(comp.ModuleTypeId, component.ModuleTypeId, StringComparison.Ordinal))
				index++;
		}
		return index;
	}
}
