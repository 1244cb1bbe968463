using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>The note switch of <see cref="DrumSelect9"/> over any number of slots (a kit of sixteen pads).</summary>
public static class DrumSelectTree
{
    public static (Guid unit, string port) Build(ModuleDefinition definition, DrumSelect9.Slot?[] slots, float baseNote, string name,
        float columnX, float columnY) => DrumSelect9.Tree(definition, slots, baseNote, name, columnX, columnY);
}
