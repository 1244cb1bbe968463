using System;
using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Core;

// Pure layout math behind the module UI view and the designer, shared so it's testable:
// the *same* snap/clamp/hit-test runs whether you drag a knob in the designer or on the play surface.
// Coordinates are the layout's logical-pixel space (Width x Height); editor screen pixels become that space via FitScale.
public static class ModuleUiMath
{
    public const float SnapGrid = 4f;
    public const float MinElementSize = 12f;
    public const float ResizeHandleSize = 12f;
    public const float MaxScale = 3f;

    public static string Hz(float hz) => ValueUnits.Hz(hz);

    /// <summary>
    /// Label is not a bound kind here; HasTarget admits it separately as a readout.
    /// </summary>
    public static bool IsBoundKind(UiElementKind kind) => kind is UiElementKind.Knob or UiElementKind.Slider or UiElementKind.Toggle or UiElementKind.Selector or UiElementKind.TabsRow or UiElementKind.SamplePicker;

    public static bool IsReadOnlyBoundKind(UiElementKind kind) => kind is UiElementKind.Label or UiElementKind.SampleName;

    // A bound element a touch drives (or, for a label, a readout that tracks the state store) needs an actual target.
    public static bool HasTarget(UiElementSpec? spec) => spec is not null && (IsBoundKind(spec.Kind) || spec.Kind == UiElementKind.Label) && !string.IsNullOrEmpty(spec.ComponentSlot) && !string.IsNullOrEmpty(spec.ParamId);

    // ---- port-aware binding ---------------------------------------------------------------------------------

    public static ModuleInstance? ResolveComponent(ChainDevice? device, string componentSlot)
    {
        if (device is null || string.IsNullOrEmpty(componentSlot))
        {
            return null;
        }

        Dictionary<Guid, string> slots = PresetMath.ComponentSlots(device.Components);
        foreach (ModuleInstance component in device.Components)
        {
            if (slots.TryGetValue(component.Id, out string? slot) && string.Equals(slot, componentSlot, StringComparison.Ordinal))
            {
                return component;
            }
        }

        return null;
    }

    // What this port sounds like right now: every source wired into it, each scaled by its wire's window and
    // summed together - else the component's own setting, else `fallback`.
    public static float ResolveInput(ChainDevice? device, ModuleInstance? component, string portId, float fallback)
    {
        if (device is null || component is null)
        {
            return fallback;
        }

        // Tracked apart from sum because wired sources can legitimately add up to 0. Wires whose
        // source component isn't found don't count. If every source is missing, the port falls
        // back to its own param.
        bool wired = false;
        float sum = 0f;
        foreach (Wire wire in device.Wires)
        {
            if (wire.ToModuleId != component.Id || !string.Equals(wire.ToPortId, portId, StringComparison.Ordinal))
            {
                continue;
            }

            ModuleInstance? source = FindComponent(device, wire.FromModuleId);
            if (source is not null)
            {
                wired = true;
                // Several wires into one port add together. Two unscaled sources of 0.3 and 0.5
                // give 0.8, not clamped.
                sum += Scaled(wire, SourceValue(device, source));
            }
        }

        if (wired)
        {
            return sum;
        }

        // The component's own param is keyed by the port id itself.
        return component.Params.TryGetValue(portId, out float own) ? own : fallback;
    }

    private static ModuleInstance? FindComponent(ChainDevice device, Guid? id)
    {
        // A wire with no source id resolves to no component.
        if (id is not Guid wanted)
        {
            return null;
        }

        foreach (ModuleInstance component in device.Components)
        {
            if (component.Id == wanted)
            {
                return component;
            }
        }

        return null;
    }

    // Quantizers whose "in" port is currently being resolved on this thread.
    [ThreadStatic]
    private static HashSet<Guid>? resolvingQuantizers;

    // What a source renders into a port: a quantizer snaps its input to its own steps, everything else is its
    // "value" parameter.
    private static float SourceValue(ChainDevice device, ModuleInstance source)
    {
        if (string.Equals(source.ModuleTypeId, "math.quantize", StringComparison.Ordinal))
        {
            // A quantizer's value is itself resolved through its "in" port, so quantizers can be
            // chained. A quantizer reached again through its own wiring uses its own "in" param.
            resolvingQuantizers ??= new HashSet<Guid>();
            float value;
            if (resolvingQuantizers.Add(source.Id))
            {
                try
                {
                    value = ResolveInput(device, source, "in", 0f);
                }
                finally
                {
                    resolvingQuantizers.Remove(source.Id);
                }
            }
            else
            {
                value = source.Params.TryGetValue("in", out float own) ? own : 0f;
            }

            // The cast truncates, so steps 4.9 acts as 4. A missing or sub-2 count passes the
            // input through unclamped.
            int steps = source.Params.TryGetValue("steps", out float configured) ? (int) configured : 0;
            // With 5 steps, an input of 0.6 gives 0.6*4 = 2.4, rounded to 2, so 0.5. Math.Round
            // rounds midpoints to even, so 0.625 also gives 0.5.
            return steps < 2 ? value : (float) Math.Round(Math.Clamp(value, 0f, 1f) * (steps - 1)) / (steps - 1);
        }

        return source.Params.TryGetValue("value", out float output) ? output : 0f;
    }

    // A wire with a scale window maps the 0-1 value (clamped) into it; an unscaled wire passes the value through.
    private static float Scaled(Wire wire, float value) => !wire.ScaleMin.HasValue || !wire.ScaleMax.HasValue
        ? value
        : wire.ScaleMin.Value + Math.Clamp(value, 0f, 1f) * (wire.ScaleMax.Value - wire.ScaleMin.Value);

    // The component's slot name, "" for a missing device or an unknown id.
    public static string SlotOf(ChainDevice? device, Guid componentId)
    {
        if (device is null)
        {
            return "";
        }

        return PresetMath.ComponentSlots(device.Components).TryGetValue(componentId, out string? slot) ? slot : "";
    }

    // What the knob should display / describe: the addressed param's current value, else the caller's fallback.
    public static float ReadValue(ChainDevice? device, UiElementSpec spec, float fallback)
    {
        if (!HasTarget(spec))
        {
            return fallback;
        }

        ModuleInstance? component = ResolveComponent(device, spec.ComponentSlot);
        // An unresolved slot or a param the component lacks both give the fallback.
        return component is not null && component.Params.TryGetValue(spec.ParamId, out float value) ? value : fallback;
    }

    // A layout is a device's surface only when authored for that device's topology (TargetTypeId matches its derived type).
    public static bool Matches(ModuleUiLayout? layout, ChainDevice? device) => layout is not null && device is not null && string.Equals(layout.TargetTypeId, PresetMath.ResolveTargetTypeId(device), StringComparison.Ordinal);

    // ---- element groups: switchable sections of one layout (spec groupId/targetGroupId) --------------------

    // Initial hidden set for a fresh view: targets of exclusive toggles start hidden except the first toggle's
    // in each group; non-exclusive toggles per their own StartsHidden flag.
    public static HashSet<string> InitialHiddenGroups(ModuleUiLayout? layout)
    {
        HashSet<string> hidden = new(StringComparer.Ordinal);
        if (layout is null)
        {
            return hidden;
        }

        HashSet<string> selectedGroups = new(StringComparer.Ordinal); // groupIds that already won a selection
        foreach (UiElementSpec spec in layout.Elements)
        {
            if (spec.Kind != UiElementKind.GroupToggle || string.IsNullOrEmpty(spec.TargetGroupId))
            {
                continue;
            }

            if (spec.Exclusive) // combo mode - one group at a time within the toggle's own group
            {
                // A null GroupId is treated as "", so ungrouped exclusive toggles form one shared
                // group. "First" means first in Elements order.
                if (selectedGroups.Add(spec.GroupId ?? ""))
                {
                    // Removing, not just skipping, means the selected target is shown even if an
                    // earlier non-exclusive StartsHidden toggle hid it.
                    hidden.Remove(spec.TargetGroupId); // first of its group -> initially selected
                }
                else
                {
                    hidden.Add(spec.TargetGroupId);
                }
            }
            else if (spec.StartsHidden)
            {
                hidden.Add(spec.TargetGroupId);
            }
        }

        return hidden;
    }

    // Tapping a group toggle: combo mode swaps within its group; toggle mode flips the target's membership.
    public static void ApplyGroupToggle(ModuleUiLayout? layout, UiElementSpec button, HashSet<string> hidden)
    {
        if (layout is null || button is null || hidden is null || button.Kind != UiElementKind.GroupToggle || string.IsNullOrEmpty(button.TargetGroupId))
        {
            return;
        }

        if (!button.Exclusive) // flip this group's visibility independently
        {
            // Remove returns false when the group wasn't hidden, so this pair flips membership.
            if (!hidden.Remove(button.TargetGroupId))
            {
                hidden.Add(button.TargetGroupId);
            }

            return;
        }

        // Every sibling target is hidden first and the button's own target is unhidden last. That
        // keeps it shown even when a sibling points at the same group. Tapping the selected button
        // never deselects it.
        foreach (UiElementSpec spec in layout.Elements) // combo mode - every exclusive member of this button's groupId
        {
            if (spec.Kind != UiElementKind.GroupToggle || !spec.Exclusive)
            {
                continue;
            }

            if (string.Equals(spec.GroupId ?? "", button.GroupId ?? "", StringComparison.Ordinal) && !string.IsNullOrEmpty(spec.TargetGroupId))
            {
                hidden.Add(spec.TargetGroupId);
            }
        }

        hidden.Remove(button.TargetGroupId);
    }

    // Ungrouped elements are always visible, and a null hidden set never hides.
    public static bool IsVisible(UiElementSpec spec, IReadOnlyCollection<string>? hidden) =>
        spec is not null && (string.IsNullOrEmpty(spec.GroupId) || hidden is null || !hidden.Contains(spec.GroupId));

    // A tab button reads "pressed" while its target group is currently the shown one (null never hides).
    public static bool IsToggleActive(UiElementSpec button, IReadOnlyCollection<string>? hidden) =>
        button is not null && !string.IsNullOrEmpty(button.TargetGroupId) && (hidden is null || !hidden.Contains(button.TargetGroupId));

    // Every distinct group id an element uses, memberships first then targets, sorted - stable chip-strip order.
    public static List<string> AllGroups(ModuleUiLayout? layout)
    {
        List<string> groups = new();
        if (layout is null)
        {
            return groups;
        }

        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (UiElementSpec spec in layout.Elements)
        {
            // One seen set covers both memberships and targets, so a group used both ways is
            // listed once.
            if (!string.IsNullOrEmpty(spec.GroupId) && seen.Add(spec.GroupId))
            {
                groups.Add(spec.GroupId);
            }

            if (!string.IsNullOrEmpty(spec.TargetGroupId) && seen.Add(spec.TargetGroupId))
            {
                groups.Add(spec.TargetGroupId);
            }
        }

        groups.Sort(StringComparer.Ordinal);
        return groups;
    }

    // ---- geometry ------------------------------------------------------------------------------------------

    public static float Snap(float value) => (float) Math.Round(value / SnapGrid) * SnapGrid;

    // Moves spec so it stays fully inside the layout (top-left clamped).
    public static void MoveTo(UiElementSpec? spec, ModuleUiLayout? layout, float x, float y)
    {
        if (spec is null || layout is null)
        {
            return;
        }

        // The upper bound is floored at 0 because Math.Clamp throws when min exceeds max, which
        // happens when the element is wider than the layout. Clamping after snapping can leave X
        // off the 4-grid. For example, width 402 minus 56 gives 346.
        spec.X = Math.Clamp(Snap(x), 0f, Math.Max(0f, layout.Width - spec.Width));
        spec.Y = Math.Clamp(Snap(y), 0f, Math.Max(0f, layout.Height - spec.Height));
    }

    public static void ResizeTo(UiElementSpec? spec, ModuleUiLayout? layout, float width, float height)
    {
        if (spec is null || layout is null)
        {
            return;
        }

        // Bounds use the current X/Y, so move before resizing. The 12 minimum wins even past the
        // layout edge.
        spec.Width = Math.Clamp(Snap(width), MinElementSize, Math.Max(MinElementSize, layout.Width - spec.X));
        spec.Height = Math.Clamp(Snap(height), MinElementSize, Math.Max(MinElementSize, layout.Height - spec.Y));
    }

    public static bool Contains(UiElementSpec? spec, float x, float y) =>
        spec is not null && x >= spec.X && x <= spec.X + spec.Width && y >= spec.Y && y <= spec.Y + spec.Height;

    // Topmost element under (x, y) - later in the list is drawn on top, so it wins a tap or a grab.
    public static UiElementSpec? HitTest(ModuleUiLayout? layout, float x, float y, IReadOnlyCollection<string>? hidden = null)
    {
        if (layout is null)
        {
            return null;
        }

        for (int index = layout.Elements.Count - 1; index >= 0; index--)
        {
            UiElementSpec spec = layout.Elements[index];
            // A null hidden set skips the visibility check, so hidden groups stay hittable.
            if ((hidden is null || IsVisible(spec, hidden)) && Contains(spec, x, y))
            {
                return spec;
            }
        }

        return null;
    }

    public static void BringToFront(ModuleUiLayout? layout, UiElementSpec? spec)
    {
        // Remove is false for an element not in this layout, so a foreign spec is never added.
        if (layout is null || spec is null || !layout.Elements.Remove(spec))
        {
            return;
        }

        layout.Elements.Add(spec);
    }

    public static void SendToBack(ModuleUiLayout? layout, UiElementSpec? spec)
    {
        if (layout is null || spec is null || !layout.Elements.Remove(spec))
        {
            return;
        }

        layout.Elements.Insert(0, spec);
    }

    // Uniform scale so the whole layout is visible inside the viewport (letterboxed on the axis with spare room),
    // capped at MaxScale so a tiny layout in a big window isn't unusably blurry.
    public static float FitScale(ModuleUiLayout? layout, float viewportWidth, float viewportHeight) => FitScale(layout, viewportWidth, viewportHeight, MaxScale);

    public static float FitScale(ModuleUiLayout? layout, float viewportWidth, float viewportHeight, float maxScale)
    {
        if (layout is null || layout.Width <= 0 || layout.Height <= 0 || viewportWidth <= 0f || viewportHeight <= 0f)
        {
            return 1f;
        }

        // The cap never drops below 1, but the fit itself can, to shrink into a small viewport. A
        // 400x300 layout in 1200x600 gives min(3, 3, 2) = 2. Zero or negative sizes give 1.
        return Math.Min(Math.Max(1f, maxScale), Math.Min(viewportWidth / layout.Width, viewportHeight / layout.Height));
    }

    // ---- colors: #RRGGBB or #RRGGBBAA, and any of it being malformed just falls back, never throws ------

    public static uint ParseColor(string? hex, uint fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return fallback;
        }

        // Surrounding whitespace and one leading '#' are tolerated.
        ReadOnlySpan<char> span = hex.AsSpan().Trim();
        if (span.Length > 0 && span[0] == '#')
        {
            span = span[1..];
        }

        // Only 6 or 8 digits are accepted, so 3-digit shorthand falls back.
        if (span.Length != 6 && span.Length != 8)
        {
            return fallback;
        }

        if (!uint.TryParse(span, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint value))
        {
            return fallback;
        }

        // Six digits get an opaque alpha appended: "#102030" becomes 0x102030FF.
        return span.Length == 6 ? (value << 8) | 0xFFu : value;
    }

    /// <summary>
    /// Alpha is dropped and the output is always 6 lowercase digits. 0x10203080 formats as
    /// "#102030" and reparses as 0x102030FF.
    /// </summary>
    public static string FormatColor(uint rgba) => "#" + (rgba >> 8).ToString("x6", System.Globalization.CultureInfo.InvariantCulture);

    // A sensible starting size per kind when the designer places/paints a new element (the user resizes after).
    public static UiElementSpec NewSpec(UiElementKind kind, float x, float y)
    {
        // Only the position is snapped. Neither position nor size is clamped to a layout here.
        UiElementSpec spec = new() { Kind = kind, X = Snap(x), Y = Snap(y) };
        switch (kind)
        {
            case UiElementKind.Knob: spec.Width = 56f; spec.Height = 72f; break;
            case UiElementKind.Slider: spec.Width = 120f; spec.Height = 40f; break;
            case UiElementKind.Toggle: spec.Width = 64f; spec.Height = 40f; break;
            case UiElementKind.Label: spec.Width = 160f; spec.Height = 22f; spec.Label = "Label"; break;
            case UiElementKind.Panel: spec.Width = 240f; spec.Height = 160f; break;
            case UiElementKind.Image: spec.Width = 160f; spec.Height = 120f; break;
            case UiElementKind.GroupToggle: spec.Width = 84f; spec.Height = 26f; spec.Label = "Page"; spec.Exclusive = true; break; // radio switch by default
            case UiElementKind.WavetableDisplay: spec.Width = 240f; spec.Height = 100f; break;
            case UiElementKind.EnvelopeGraph: spec.Width = 240f; spec.Height = 100f; break;
            case UiElementKind.XYPad: spec.Width = 140f; spec.Height = 140f; break;
            case UiElementKind.ModMatrixList: spec.Width = 220f; spec.Height = 180f; break;
            case UiElementKind.SamplePicker: spec.Width = 150f; spec.Height = 44f; break;
            case UiElementKind.SampleName: spec.Width = 150f; spec.Height = 20f; spec.ShowLabel = false; spec.ShowValue = false; break;
        }

        return spec;
    }

    public static bool IsMultiTargetKind(UiElementKind kind) => kind is UiElementKind.Spectroscope or UiElementKind.DeviceTab;

    /// <summary>
    /// The first target whose role matches exactly (ordinal) wins. No match gives null.
    /// </summary>
    public static UiTarget? TargetFor(UiElementSpec? spec, string role)
    {
        if (spec is null)
        {
            return null;
        }

        foreach (UiTarget target in spec.Targets)
        {
            if (string.Equals(target.Role, role, StringComparison.Ordinal))
            {
                return target;
            }
        }

        return null;
    }

    public static ModuleInstance? ResolveTarget(ChainDevice? device, UiElementSpec spec, string role)
    {
        UiTarget? target = TargetFor(spec, role);
        return target is null ? null : ResolveComponent(device, target.ComponentSlot);
    }
}
