using System.Collections.Generic;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Faces for the DAW-store modules (issue #121). A module exported from
/// the old DAW keeps its pedalboard inside. Its panel is still
/// <b>generated from the data</b>: each face below only names which of
/// the inside pedals are handles.
///
/// A handle — "marked" — means one of those pedal's component ports is
/// lifted onto the panel as a control, exactly like the native
/// <c>*Module.Export()</c> faces. Marking is <b>ephemeral</b>: it writes
/// into the freshly-loaded definition, never into bank.json.
/// </summary>
public static class StoreModuleFaces
{
    /// <summary>A panel handle: the component, and its port (control node for a ctl.* component, else its value port).</summary>
    public readonly record struct Control(string Component, string Port = "value");

    /// <summary>One store module's faces. <see cref="DefinitionId"/> is the Id the module was installed under.</summary>
    public sealed record Face(string Name, System.Guid DefinitionId, IReadOnlyList<Control> Controls);

    // -- small builders, so the tables below stay readable --

    private static Control[] Dials(params string[] names)
    {
        // Every dial uses the "value" port, so Resolve only matches it on a ctl.* component.
        var controls = new Control[names.Length];
        for (int i = 0; i < names.Length; i++)
            controls[i] = new Control(names[i], "value");
        return controls;
    }

    /// <summary>
    /// Joins the parts in the order given, so a face that mixes value dials with other ports keeps
    /// its order.
    /// </summary>
    private static Control[] Concat(params Control[][] parts)
    {
        var all = new List<Control>();
        foreach (var part in parts)
            all.AddRange(part);
        return all.ToArray();
    }

    /// <summary>
    /// The order here sets the control order on both kit panels.
    /// </summary>
    private static readonly string[] KitPads = new[]
    {
        "Kick", "Snare", "Clap", "Closed hat", "Open hat",
        "808", "High tom", "Low tom", "Cymbal",
    };

    /// <summary>
    /// Gives two dials per pad, Tune then Level, so the nine pads yield 18 controls, for example
    /// "Kick Tune", "Kick Level", "Snare Tune", and so on.
    /// </summary>
    private static Control[] KitFace()
    {
        var controls = new List<Control>();
        foreach (string pad in KitPads)
        {
            controls.Add(new Control(pad + " Tune", "value"));
            controls.Add(new Control(pad + " Level", "value"));
        }
        return controls.ToArray();
    }

    /// <summary>Trap Kit's definition id.</summary>
    public static readonly System.Guid TrapKitId = System.Guid.Parse("7ba9c000-4000-4000-8000-000000000001");
    /// <summary>Vintage Kit's definition id.</summary>
    public static readonly System.Guid VintageKitId = System.Guid.Parse("7ba9c000-4000-4000-8000-000000000003");

    /// <summary>Keyzoo 20/20's definition id.</summary>
    public static readonly System.Guid KeyzooId = System.Guid.Parse("3f9c1b2a-7d4e-4a5b-8c6f-1e2d3c4b5a6f");

    /// <summary>Every store module with a face.</summary>
    public static IReadOnlyList<Face> All { get; } = new[]
    {
        new Face("Bank Manager", BankManagerModule.DefinitionId,
        Dials("A Level", "B Level", "C Level", "D Level",
                  "A Attack", "A Release", "B Attack", "B Release",
                  "C Attack", "C Release", "D Attack", "D Release",
                  "Cutoff", "Resonance", "Filter Env", "Chorus Mix", "Delay Mix", "Reverb Mix")),

        new Face("Bifrost", BifrostModule.DefinitionId,
            Dials("Osc A Position", "Osc A Level", "Osc B Position", "Osc B Level",
                  "Osc C Position", "Osc C Level", "Sub Level", "Cutoff", "Resonance",
                  "Filter Drive", "Filter Env Amount", "Amp Attack", "Amp Decay", "Amp Sustain", "Amp Release",
                  "Mod Attack", "Mod Decay", "Macro 1", "Macro 2", "Macro 3", "Macro 4",
                  "Drive", "Chorus Mix", "Delay Mix", "Reverb Mix")),

        new Face("Bueller", BuellerModule.DefinitionId,
            Dials("Contrabass", "Cello", "Viola", "Violin", "Horn", "Trumpet",
                  "Strings Tone", "Brass Tone", "Crescendo", "Sustain",
                  "Vibrato Depth", "Phaser Depth", "Ensemble")),

        new Face("Chip", ChipModule.DefinitionId,
            Dials("Osc1 Wave", "Osc2 Wave", "Pulse Width", "Osc2 Detune", "Osc2 Level",
                  "Ring Mod Amount", "Noise Level", "Crush", "Filter Cutoff", "Filter Resonance",
                  "Filter Env Amount", "Amp Attack", "Amp Decay", "Amp Sustain", "Amp Release")),

        new Face("Cloudform", CloudformModule.DefinitionId,
            Dials("Osc A Level", "Osc A Bandwidth", "Osc A Tilt", "Osc A Formant",
                  "Osc B Level", "Osc B Bandwidth", "Osc B Tilt", "Osc B Formant",
                  "Cutoff", "Resonance", "Filter Env", "Filter LFO",
                  "Amp Attack", "Amp Decay", "Amp Sustain", "Amp Release",
                  "Chorus Mix", "Delay Mix", "Reverb Mix")),

        new Face("Freyja", FreyjaModule.DefinitionId,
            Dials("LFO Rate", "Saw", "Pulse", "PWM", "Sub", "Noise", "High Pass",
                  "Cutoff", "Resonance", "VCF Env", "VCF LFO",
                  "Attack", "Decay", "Sustain", "Release", "Chorus")),

        new Face("HALL 9000", HallModule.DefinitionId,
            Dials("Space", "Decay", "Damping", "Shimmer", "Duck", "Freeze",
                  "Pre-delay", "Low cut", "Tone")),

        new Face("Kenobi", KenobiModule.DefinitionId,
            Dials("Osc 1 Wave", "Osc 2 Wave", "Osc 2 Detune", "Cross Mod",
                  "Cutoff", "Resonance", "Drive", "Filter Env Amount", "Filter Attack", "Filter Decay",
                  "Amp Attack", "Amp Decay", "Amp Sustain", "Amp Release",
                  "LFO Rate", "LFO to Pitch", "LFO to Filter")),

        new Face("LadderOne", LadderOneModule.DefinitionId,
            Dials("Osc 2 Coarse", "Osc 2 Level", "Cutoff", "Resonance", "Drive",
                  "Filter Env Amount", "Filter Attack", "Filter Decay",
                  "Amp Attack", "Amp Decay", "Amp Sustain", "Amp Release", "Glide")),

        new Face("Laufeyson", LaufeysonModule.DefinitionId,
            Dials("Osc 1 Wave", "Sync", "Osc 2 Wave", "Osc 2 Semi", "Osc FM",
                  "Cutoff", "Resonance", "Drive", "Filter Env Amount", "Filter Attack", "Filter Decay",
                  "Amp Attack", "Amp Decay", "Amp Sustain", "Amp Release",
                  "LFO Rate", "LFO to Pitch", "LFO to Filter")),

        new Face("Modyssey", ModysseyModule.DefinitionId,
            Dials("Op 1 Level", "Op 1 Attack", "Op 1 Decay", "Op 1 Sustain", "Op 1 Release",
                  "Op 2 Level", "Op 2 Decay", "Op 3 Level", "Op 4 Level", "Op 5 Level", "Op 6 Level",
                  "FM 2>1", "FM 3>2", "FM 4>3", "FM 5>4", "FM 6>5", "FM 4>1", "FM 5>2", "FM 6>3", "FM 6>1", "Spread")),

        new Face("Plucktopus", PlucktopusModule.DefinitionId,
            Dials("Excite", "Decay", "Damping", "Position", "String 2 Level", "String 2 Detune",
                  "Click Level", "Click Tone", "Body Mix", "Cutoff", "Resonance", "Amp Release",
                  "Chorus Mix", "Delay Mix", "Reverb Mix")),

        new Face("PXL4", PXL4Module.DefinitionId,
            Dials("Tone", "Motion", "Bite", "Age",
                  "N Enable", "M Enable", "A Enable", "C Enable",
                  "N Level", "M Level", "A Level", "C Level",
                  "C Cutoff", "C Resonance", "Drive", "Chorus", "Delay", "Reverb")),

        new Face("Rat 030", Rat030Module.DefinitionId,
            Dials("Waveform", "Tuning", "Cut Off Freq", "Resonance",
                  "Env Mod", "Decay", "Accent", "Slide Time", "Drive", "Delay Mix")),

        new Face("Rhodine", RhodineModule.DefinitionId,
            Dials("Tine", "Bell", "Decay", "Release", "Bass", "Bark", "Air", "Tone",
                  "Tremolo Rate", "Tremolo", "Phaser", "Chorus", "Drive")),

        new Face("Trap Kit", TrapKitId, KitFace()),
        new Face("Vintage Kit", VintageKitId, KitFace()),

        new Face("Keyzoo 20/20", KeyzooId,
            Concat(
                Dials("Tone"),
                new[]
                {
                    new Control("Rate crush", "amount"), new Control("Bit crush", "amount"),
                    new Control("Clipper", "amount"), new Control("Echo", "amount"),
                })),
    };

    /// <summary>The faces DefinitionId's module has, or null for a module outside the store set.</summary>
    public static Face For(System.Guid definitionId)
    {
        // Linear search in All order; the first face with a matching id is returned.
        foreach (var face in All)
            if (face.DefinitionId == definitionId)
                return face;
        // Null means the module is not in the store set; callers such as Mark treat that as
        // "nothing to mark".
        return null;
    }

    /// <summary>Resolve a face by module name (or DefinitionId).</summary>
    public static Face Find(string nameOrId)
    {
        // A null, empty or blank key gives null instead of matching a face.
        string key = (nameOrId ?? "").Trim();
        if (key.Length == 0)
            return null;
        // Any string that parses as a Guid is looked up only by id; it is never also compared
        // against face names.
        if (System.Guid.TryParse(key, out var id))
            return For(id);
        // Names are compared ignoring case, and the first face in All order wins.
        foreach (var face in All)
            if (System.String.Equals(face.Name, key, System.StringComparison.OrdinalIgnoreCase))
                return face;
        return null;
    }

    /// <summary>
    /// The component a control names, or null when it is not there
    /// unambiguously. A control on the "value" port only counts on a
    /// <c>ctl.*</c> component; any other port only on a non-ctl. component.
    /// </summary>
    public static ModuleInstance Resolve(IReadOnlyList<ModuleInstance> components, Control control)
    {
        ModuleInstance found = null;
        int matches = 0;
        bool wantControlNode = control.Port == "value";
        foreach (var component in components)
        {
            if (!System.String.Equals(component.Name, control.Component, System.StringComparison.OrdinalIgnoreCase))
                continue;
            // The port decides which kind of component may match: a "value" control needs a ctl.*
            // component, and any other port needs a non-ctl. one. A ctl.* and a plain component
            // with the same name therefore never compete, and a null ModuleTypeId counts as
            // non-ctl.
            if ((component.ModuleTypeId ?? "").StartsWith("ctl.", System.StringComparison.Ordinal) != wantControlNode)
                continue;
            found = component;
            matches++;
        }
        // Two or more components with the same name and kind count as no match, so the control is
        // reported as unresolved instead of landing on an arbitrary one.
        return matches == 1 ? found : null;
    }

    /// <summary>
    /// Mark the resolvable controls (issue #97): set <see cref="ModuleInstance.InPanelPorts"/>
    /// on each named component so the panel grows a handle for it. Empty <see cref="ModuleInstance.InPanelPorts"/>
    /// first, so a definition that is re-marked does not accumulate chips. The
    /// definition is treated as an output copy — never as bank data.
    /// </summary>
    /// <returns>The names that did not resolve — listed in the manifest (#120), never silently dropped.</returns>
    public static System.Collections.Generic.List<Control> Mark(Selbevex.Core.ModuleDefinition definition)
    {
        var unresolved = new System.Collections.Generic.List<Control>();
        // The face is looked up by definition Id only, never by name.
        Face face = definition == null ? null : For(definition.Id);
        // A null definition, or one whose Id is not in the store set, is left unchanged and gives
        // an empty list, not null.
        if (face == null)
            return unresolved;

        // Clear every component first, including those not named by the face, so marking a
        // definition a second time leaves exactly the face's ports and nothing left over from
        // before.
        foreach (var component in definition.Components)
            component.InPanelPorts.Clear();

        foreach (var control in face.Controls)
        {
            ModuleInstance target = Resolve(definition.Components, control);
            if (target == null)
            {
                // A control that cannot be matched is kept and returned instead of being dropped.
                unresolved.Add(control);
                continue;
            }
            // A face may list the same component and port more than once; the port is still added
            // only once.
            if (!target.InPanelPorts.Contains(control.Port))
                target.InPanelPorts.Add(control.Port);
        }
        return unresolved;
    }

    /// <summary>
    /// An output copy of a store definition, marked for its panel: one that
    /// is safe to serialise into bank.json — it keeps the packed module's
    /// Id and Version, whose Core copy constructor bumps — and whose
    /// components are fresh shells (Core shares <c>Props</c> maps and port
    /// lists between copies, and marking writes <c>InPanelPorts</c>), each
    /// carrying its chain. The caller's definition — and the importer's
    /// cache — stay untouched.
    /// </summary>
    public static (Selbevex.Core.ModuleDefinition Definition, System.Collections.Generic.List<Control> Unresolved)
        MarkedCopy(Selbevex.Core.ModuleDefinition definition)
    {
        System.ArgumentNullException.ThrowIfNull(definition);
        // Only a shallow copy here; the component list is replaced right after, so nothing written
        // by Mark below reaches the caller's definition through this copy's components.
        var copy = definition.ShallowCopy();
        copy.Components = new System.Collections.Generic.List<ModuleInstance>(definition.Components.Count);
        foreach (var component in definition.Components)
        {
            // Each component becomes a fresh shell, because marking clears and fills InPanelPorts,
            // and a shared list would change the caller's definition too.
            var shell = component.CopyShell(true);
            // The chain reference is carried over as is; marking only touches InPanelPorts, so the
            // chain does not need its own copy.
            shell.Chain = component.Chain;
            copy.Components.Add(shell);
        }
        // Mark finds the face through copy.Id, so the copy has to keep the store module's Id for
        // any control to be marked.
        var unresolved = Mark(copy);
        return (copy, unresolved);
    }
}
