/*
 * Holds the saved settings of one device instance and decides how a build moves over to a release.
 * ModuleInstance carries parameters, display range and format, a chain of devices, an editor
 * window position and ids of linked content, and CopyShell copies it with fresh collections but no
 * chain. ReleaseSwitch picks a switch mode from the platform, the newest release string and
 * self-update ability. It also builds the confirmation text and lists the local packages whose
 * schema version is newer than the target release.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Selbevex.Core;

public sealed class ModuleInstance
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string ModuleTypeId { get; set; } = "";
    public string Name { get; set; } = "";
    public Dictionary<string, float> Params { get; set; } = new();
    public List<string> InPanelPorts { get; set; } = new();      // named controls drawn inside this device's panel
    public string DisplayUnit { get; set; } = "";
    public string DisplayFormat { get; set; } = "";
    public List<string> DisplayChoices { get; set; } = new();
    public List<ChainDevice> Chain { get; set; } = new();

    public string? ExternalState { get; set; }

    /// <summary>
    /// These three are left out of the written JSON when they are null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LuaSource { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LuaComponentFile? LuaFile { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public byte[]? ImportedWavetable { get; set; }

    public float DisplayMin { get; set; }
    public float DisplayMax { get; set; }
    public int DisplayDecimals { get; set; }
    public bool DisplaySigned { get; set; }
    public ControlCurve DisplayCurve { get; set; }
    public ValueUnit DisplayValueUnit { get; set; }

    // Where the Editor wants this device's window.
    public float EditorX { get; set; }
    public float EditorY { get; set; }

    public Guid? SoundFontId { get; set; }
    public Guid? ContentPackId { get; set; }
    public Guid? ContentItemId { get; set; }

    /// <summary>
    /// MemberwiseClone copies fields shallowly, so Params, DisplayChoices and InPanelPorts are
    /// replaced with new collections that the copy can edit without touching the source. Other
    /// references, such as LuaFile and ImportedWavetable, stay shared with the source.
    /// </summary>
    public ModuleInstance CopyShell(bool keepId)
    {
        var copy = (ModuleInstance)MemberwiseClone();
        // With keepId true the copy keeps the source's Id.
        if (!keepId)
        {
            copy.Id = Guid.NewGuid();
        }

        copy.Params = new Dictionary<string, float>(Params);
        copy.DisplayChoices = new List<string>(DisplayChoices);
        copy.InPanelPorts = new List<string>(InPanelPorts);
        // The chain is not copied; the copy starts with an empty one, and callers that want chain
        // devices must add them.
        copy.Chain = new List<ChainDevice>();
        return copy;
    }
}

public static class ReleaseSwitch
{
    public const string WebReleaseUrl = "https://www.product.example/";
    public const string ReleaseDownloadsUrl = "https://downloads.product.example/app/release/";

    /// <summary>
    /// The checks run in order and the first match wins. The browser case always goes to the web
    /// release. A newest release that does not parse gives Looking while the check runs and
    /// Unavailable once it has finished. Example: browser false, newestRelease null, checkFinished
    /// false gives Looking.
    /// </summary>
    public static ReleaseSwitchMode Mode(bool browser, string? newestRelease, bool checkFinished, bool canSelfUpdate)
    {
        if (browser)
        {
            return ReleaseSwitchMode.GoToWebRelease;
        }

        if (!Changelog.TryParseVersion(newestRelease, out _))
        {
            return checkFinished ? ReleaseSwitchMode.Unavailable : ReleaseSwitchMode.Looking;
        }

        return canSelfUpdate ? ReleaseSwitchMode.SwitchInPlace : ReleaseSwitchMode.DownloadInstaller;
    }

    public static string ConfirmText(string releaseVersion)
        => $"This replaces the beta with {releaseVersion}. "
           + "Songs saved in newer formats may not open.";

    /// <summary>
    /// Returns ids whose schema version parses and compares above the target, and skips entries
    /// with an empty id. A target that does not parse gives an empty list. Example: target "2.0"
    /// and entries ("a", "2.1") and ("b", "1.9") give ["a"].
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> PackagesToRemove(
        System.Collections.Generic.IEnumerable<(string Id, string SchemaVersion)> local, string target)
    {
        var ids = new System.Collections.Generic.List<string>();
        if (!Changelog.TryParseVersion(target, out _))
        {
            return ids;
        }

        foreach (var (id, schema) in local)
        {
            if (!string.IsNullOrEmpty(id) && Changelog.TryParseVersion(schema, out _)
                && Changelog.Compare(schema, target) > 0)
            {
                ids.Add(id);
            }
        }

        return ids;
    }
}
