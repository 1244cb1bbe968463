namespace Selbevex.Core;

/// <summary>The per-component content a preset carries: Lua source, Lua file and an
/// imported wavetable.</summary>
public sealed class PresetComponentState
{
    public string LuaSource { get; set; }
    public LuaComponentFile LuaFile { get; set; }
    public byte[] ImportedWavetable { get; set; }

    /// <summary>
    /// The wavetable array is copied by reference, so the state and the component share one array.
    /// </summary>
    public static PresetComponentState Capture(ModuleInstance component) => new()
    {
        LuaSource = component.LuaSource,
        LuaFile = component.LuaFile,
        ImportedWavetable = component.ImportedWavetable,
    };

    /// <summary>
    /// All three fields are overwritten, including with null when the captured state held null.
    /// </summary>
    public void Apply(ModuleInstance component)
    {
        component.LuaSource = LuaSource;
        component.LuaFile = LuaFile;
        component.ImportedWavetable = ImportedWavetable;
    }
}
