using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The catalogue of code-defined modules the editor ships as Store installs. Holds the
/// constructors, not live values, so nothing is built until a caller asks for it.
/// </summary>
public static class StoreModuleSources
{
    /// <summary>One installable module: its name, its definition id and its factories.</summary>
    public sealed record Source(string Name,
        Guid DefinitionId,
        Func<ModuleUiLayout> BuildUi,
        Func<ModuleDefinition> BuildGraph,
        Func<List<Preset>>? BuildPresets = null)
    {
        /// <summary>
        /// The type id of the installed module: <c>user.{DefinitionId}</c>.
        /// </summary>
        public string TargetTypeId => "user." + DefinitionId.ToString("N");
    }

    /// <summary>
    /// Each entry holds factories, so reading this list builds no UI, graph or presets. Find and
    /// PanelFallback return the first match in list order, so definition ids and names should stay
    /// unique.
    /// </summary>
    public static IReadOnlyList<Source> All { get; } =
    [
        new Source("Bank Manager", BankManagerModule.DefinitionId,
            BankManagerUi.Build, BankManagerModule.Build, BankManagerPresets.BuildAll),
        new Source("Bifrost", BifrostModule.DefinitionId,
            BifrostUi.Build, BifrostModule.Build, BifrostPresets.BuildAll),
        new Source("Bueller", BuellerModule.DefinitionId,
            BuellerUi.Build, BuellerModule.Build, BuellerPresets.BuildAll),
        new Source("Cloudform", CloudformModule.DefinitionId,
            CloudformUi.Build, CloudformModule.Build, CloudformPresets.BuildAll),
        new Source("Freyja", FreyjaModule.DefinitionId,
            FreyjaUi.Build, FreyjaModule.Build, FreyjaPresets.BuildAll),
        new Source("HALL 9000", HallModule.DefinitionId,
            HallUi.Build, HallModule.Build, () => [.. HallPresets.All]),
        new Source("Kenobi", KenobiModule.DefinitionId,
            KenobiUi.Build, KenobiModule.Build, KenobiPresets.BuildAll),
        new Source("LadderOne", LadderOneModule.DefinitionId,
            LadderOneUi.Build, LadderOneModule.Build, LadderOnePresets.BuildAll),
        new Source("Laufeyson", LaufeysonModule.DefinitionId,
            LaufeysonUi.Build, LaufeysonModule.Build, LaufeysonPresets.BuildAll),
        new Source("Modyssey", ModysseyModule.DefinitionId,
            ModysseyUi.Build, ModysseyModule.Build, ModysseyPresets.BuildAll),
        new Source("Plucktopus", PlucktopusModule.DefinitionId,
            PlucktopusUi.Build, PlucktopusModule.Build, PlucktopusPresets.BuildAll),
        new Source("PXL4", PXL4Module.DefinitionId,
            PXL4Ui.Build, PXL4Module.Build, PXL4Presets.BuildAll),
        new Source("Rat 030", Rat030Module.DefinitionId,
            Rat030Ui.Build, Rat030Module.Build, Rat030Presets.BuildAll),
        new Source("Rhodine", RhodineModule.DefinitionId,
            RhodineUi.Build, RhodineModule.Build, RhodinePresets.BuildAll),
    ];

    /// <summary>
    /// Resolves a shipped edition's panel for a <c>user.</c> type id whose definition id is in
    /// <see cref="All"/>, so an editor can show it even when no installed file backs it.
    /// Returns null for a non-<c>user.</c> id or one not in <see cref="All"/> — the caller
    /// keeps its own default.
    /// </summary>
    public static ModuleUiLayout? PanelFallback(string? targetTypeId)
    {
        const string prefix = "user.";
        // Only the 32-hex-digit "N" form after the prefix is accepted. A braced or hyphenated
        // Guid, or any other case variant of the prefix, falls through to null.
        if (targetTypeId == null || !targetTypeId.StartsWith(prefix, StringComparison.Ordinal)
            || !Guid.TryParseExact(targetTypeId[prefix.Length..], "N", out var id)) return null;
        foreach (var source in All)
            if (source.DefinitionId == id)
            {
                // A fresh layout is built on every call, so clearing the flag below never alters a
                // shared instance.
                var layout = source.BuildUi();
                // The shipped picture unchanged, so not user-edited.
                layout.UserEdited = false;
                return layout;
            }
        return null;
    }

    /// <summary>
    /// The shipped picture behind a presentation asset the same way
    /// <see cref="PanelFallback"/> answers a panel: the whole-panel banner of a shipped
    /// edition, so an editor resolves the asset even when no file backs it. Null for an
    /// asset this catalogue does not ship; the caller keeps its own default.
    /// </summary>
    public static (string Name, byte[] Png)? Image(Guid assetId)
    {
        // Only the banners of Bifrost and Freyja are shipped. Every other module's assets resolve
        // to null here even when the module itself is in All.
        if (assetId == BifrostUi.BannerAssetId)
            return ("Bifrost banner.png", BifrostUi.BannerPng());
        if (assetId == FreyjaUi.BannerAssetId)
            return ("Freyja banner.png", FreyjaUi.BannerPng());
        return null;
    }

    /// <summary>
    /// The graph an installed edition becomes when the shipped code half of
    /// <paramref name="code"/> is rebased onto <paramref name="installed"/>'s identity half.
    /// <paramref name="added"/> is the interface slots that would come into being and
    /// <paramref name="lost"/> those that would be abandoned, both in ordinal order.
    /// </summary>
    public static ModuleDefinition AuthoredGraph(ModuleDefinition installed,
        ModuleDefinition code, out List<string>? added, out List<string>? lost)
    {
        // Both arguments are required because the method reads from both before it returns the
        // graph.
        ArgumentNullException.ThrowIfNull(installed);
        ArgumentNullException.ThrowIfNull(code);
        // The identity half comes from the installed copy, and the code half is overwritten field
        // by field below. The copied collections are the code definition's own instances, so later
        // edits to one graph's components or wires show in the other.
        var graph = installed.ShallowCopy();
        graph.Components = code.Components;
        graph.Wires = code.Wires;
        graph.SubDevices = code.SubDevices;
        graph.CustomPorts = code.CustomPorts;
        graph.PatternEditor = code.PatternEditor;
        // A field that is left out of this list keeps the installed value, so a new code-side
        // field needs its own line here.
        graph.MaxVoices = code.MaxVoices;   // a declared ceiling authored in the module's own graph travels

        // Added and lost are computed from interface slot sets, not from components. If the
        // surfaces match, both lists are empty even when the internals changed.
        var before = SlotsOf(installed);
        var after = SlotsOf(graph);
        // Ordinal sorting makes the lists stable across runs and cultures. For example, before
        // {a,b} and after {b,c} gives added [c] and lost [a].
        added = [.. after.Where(s => !before.Contains(s)).OrderBy(s => s, StringComparer.Ordinal)];
        lost = [.. before.Where(s => !after.Contains(s)).OrderBy(s => s, StringComparer.Ordinal)];
        return graph;
    }

    private static HashSet<string> SlotsOf(ModuleDefinition definition) =>
        new(InterfaceHash.Surface(definition).Slots, StringComparer.Ordinal);

    /// <summary>
    /// Hands the display choices of every control component of <paramref name="code"/> that
    /// carries <see cref="ModuleInstance.DisplayChoices"/> to the equivalent component (same
    /// name, same module type) of <paramref name="target"/> that does not carry them, and
    /// returns the names copied.
    /// </summary>
    public static List<string> CopyChoiceNames(ModuleDefinition target, ModuleDefinition code)
    {
        var copied = new List<string>();
        foreach (var source in code.Components)
        {
            // Components with no choices, or that are not control types, contribute nothing.
            if (source.DisplayChoices.Count == 0 || !StackMath.IsControlType(source.ModuleTypeId)) continue;

            // "Equivalent" is strict about identity — name and module type — and a component
            // that already has choices is never touched. Duplicate-named components make the
            // pairing unsafe, so they are skipped rather than guessed at.
            ModuleInstance? twin = null;
            var twins = 0;
            foreach (var candidate in target.Components)
                if (candidate.Name == source.Name && candidate.ModuleTypeId == source.ModuleTypeId)
                { twin = candidate; twins++; }
            // Zero matches or two or more matches are skipped, and so is a twin that already has
            // choices. Existing choices are never overwritten.
            if (twins != 1 || twin!.DisplayChoices.Count > 0) continue;

            // A new list is used so the target never shares its list with the code definition.
            twin.DisplayChoices = new List<string>(source.DisplayChoices);
            copied.Add(source.Name);
        }
        return copied;
    }

    /// <summary>
    /// Resolves a packaged module by its definition Guid or its display name. Null when
    /// neither matches.
    /// </summary>
    public static Source? Find(string? nameOrId)
    {
        // Null and whitespace-only input both end up empty and return null.
        var wanted = (nameOrId ?? "").Trim();
        if (wanted.Length == 0) return null;
        // Any text that parses as a Guid is matched only by id, never by name. A module name that
        // is itself a Guid string could not be found by name.
        var asGuid = Guid.TryParse(wanted, out var id);
        foreach (var source in All)
            if (asGuid ? source.DefinitionId == id
                : string.Equals(source.Name, wanted, StringComparison.OrdinalIgnoreCase))
                return source;
        return null;
    }
}
