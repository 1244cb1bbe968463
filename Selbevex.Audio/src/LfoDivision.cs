namespace Selbevex.Audio;

/// <summary>A synced LFO's cycle as the pattern ticks its <c>tick</c> port counts.</summary>
public static class LfoDivision
{
    /// <summary>The ticks a cycle of <paramref name="bars"/> bars lasts (at least one).</summary>
    public static int FromBars(float bars) => Math.Max(1, (int)MathF.Round(bars * ModulationModules.TicksPerBar));
}
