using System.Collections.Concurrent;

namespace Selbevex.Audio;

/// <summary>
/// The factory wavetables, built on first use and shared by every oscillator: a table index is
/// its place in <see cref="Names"/>; indices from <see cref="WavetableDesign.DesignedSlotBase"/>
/// name designed tables. A build is made synchronously (<see cref="At"/>) or in the background
/// (<see cref="RequestBuild"/>), and a built table can be let go (<see cref="Forget"/>).
/// </summary>
public static class WavetableBank
{
    /// <summary>One table: its frames and their band-limited levels.</summary>
    public sealed class Table
    {
        public string Name { get; init; } = "";
        public float[][] Frames { get; init; } = [];
        public WavetableMips Mips { get; init; } = null!;
    }

    public static readonly string[] Names =
    [
        "Basic", "Pulse Width", "Formant", "Buzz", "Analog Saw", "Growl", "Vowel Morph", "Metallic",
        "Sub Triangle", "FM Bell", "Hollow", "Dark Pad", "Hyper Saw", "PWM Sweep", "Additive Stack",
        "Metal Bar", "Vox Choir",
    ];

    private static readonly ConcurrentDictionary<int, Table> Built = new();
    private static readonly ConcurrentDictionary<int, Task> Pending = new();

    /// <summary>A built table, or false while it is not built (or the index names none).</summary>
    public static bool TryAt(int index, out Table table)
    {
        if (index >= WavetableDesign.DesignedSlotBase && WavetableDesign.Table(index) is { } designed)
        {
            table = designed;
            return true;
        }
        return Built.TryGetValue(index, out table!);
    }

    /// <summary>The table at an index, built now if need be; an unknown index gives table 0.</summary>
    public static Table At(int index)
    {
        if (TryAt(index, out var table)) return table;
        if (index < 0 || index >= Names.Length) index = 0;
        return Built.GetOrAdd(index, static i => Build(new WavetableRecipe(Names[i], Names[i], [])));
    }

    /// <summary>Starts a background build of a factory table not built or building yet.</summary>
    public static void RequestBuild(int index)
    {
        if (index < 0 || index >= Names.Length || Built.ContainsKey(index)) return;
        Pending.GetOrAdd(index, static i => Task.Run(() =>
        {
            At(i);
            Pending.TryRemove(i, out _);
        }));
    }

    /// <summary>Lets a factory table's built copy go; the next use builds it again.</summary>
    public static void Forget(int index) => Built.TryRemove(index, out _);

    /// <summary>A table made from a recipe.</summary>
    public static Table Build(WavetableRecipe recipe)
    {
        var frames = WavetableGenerator.Frames(recipe);
        return new Table { Name = recipe.Name, Frames = frames, Mips = WavetableMips.Build(frames) };
    }
}
