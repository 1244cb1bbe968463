using System;
using System.Collections.Generic;

namespace Selbevex.Core;

// One element on a module's designer surface. X/Y/Width/Height are in the layout's logical-pixel space; the play
// surface scales the whole layout uniformly to fit the window. Colors are #RRGGBB(AA) strings, parsed at the edge
// (ModuleUiMath.ParseColor). A bound kind targets (ComponentSlot, ParamId).
public sealed class UiElementSpec
{
    /// <summary>
    /// ItemPrefix and ShownWhenPresent are not read by any of the layout helpers in these files.
    /// </summary>
    public const string ItemPrefix = "$";
    public const string ShownWhenPresent = "";

    /// <summary>
    /// A fresh Guid per construction only; Copy keeps the same Id because MemberwiseClone copies
    /// it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public UiElementKind Kind { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    /// <summary>
    /// 64x64 is the size any kind that NewSpec doesn't list keeps.
    /// </summary>
    public float Width { get; set; } = 64f;
    public float Height { get; set; } = 64f;
    public string Label { get; set; } = "";
    public string ComponentSlot { get; set; } = "";
    public string ParamId { get; set; } = "";
    public string GroupId { get; set; } = "";
    public string TargetGroupId { get; set; } = "";
    public string AccentColor { get; set; } = "";
    public string FillColor { get; set; } = "";
    public bool ShowValue { get; set; } = true;
    public bool ShowLabel { get; set; } = true;
    public Guid? ImageAssetId { get; set; }
    public bool Exclusive { get; set; }
    public bool StartsHidden { get; set; }
    public bool Dropdown { get; set; }
    public float TextSize { get; set; }
    public ToggleStyle ToggleStyle { get; set; }
    public bool Compact { get; set; }
    public bool Vertical { get; set; }
    public bool Bipolar { get; set; }

    /// <summary>
    /// Strings and value members are shared as-is. Targets gets a new list of copied entries, so
    /// editing a target on the copy leaves the original's targets alone.
    /// </summary>
    public UiElementSpec Copy()
    {
        UiElementSpec copy = (UiElementSpec) MemberwiseClone();
        copy.Targets = new List<UiTarget>(Targets.Count);
        foreach (UiTarget target in Targets)
        {
            copy.Targets.Add(target.Copy());
        }

        copy.Children = new List<UiElementSpec>(Children.Count);
        foreach (UiElementSpec child in Children)
        {
            copy.Children.Add(child.Copy());
        }

        copy.Palette = new List<string>(Palette);

        return copy;
    }

    public string Tooltip { get; set; } = "";
    public List<UiTarget> Targets { get; set; } = new();

    // Children of a panel; positions are relative to the panel's origin.
    public List<UiElementSpec> Children { get; set; } = new();

    public string OnLabel { get; set; } = "";
    /// <summary>
    /// With these defaults a toggle writes 1 when on and 0 when off.
    /// </summary>
    public float OnValue { get; set; } = 1f;
    public float OffValue { get; set; }

    public string RepeatFilter { get; set; } = "";

    public string TapSource { get; set; } = "";

    // Progressive disclosure: the element shows only while the named slot's param is above ShownWhenValue.
    public string ShownWhenSlot { get; set; } = "";
    public string ShownWhenParam { get; set; } = "value";
    public float ShownWhenValue { get; set; } = 0f;

    // TapDevice/TapDeviceInput are the recognised TapSource values: "device" tracks the device value,
    // "device-input" tracks one named input port.
    public const string TapDevice = "device";
    public const string TapDeviceInput = "device-input";
    public bool ReadOnly { get; set; }

    public TransferCurveMode TransferMode { get; set; }

    // Response curve a spectroscope draws; one of the Response* values.
    public const string ResponsePeq = "peq";
    public const string ResponseEq3 = "eq3";
    public const string ResponseSvf = "svf";
    public const string ResponseLadder = "ladder";
    public const string ResponseComb = "comb";
    public const string ResponseFormant = "formant";
    public string Response { get; set; } = "";

    public List<string> Palette { get; set; } = new();
}
