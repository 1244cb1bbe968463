using System.Globalization;

namespace Selbevex.Audio;

/// <summary>Caption text shared by the modulation effects' charts.</summary>
public static class ModulationDisplays
{
    /// <summary>A sweep of <paramref name="octaves"/> either side of its centre, e.g. "±1.5 oct"; "no sweep" at zero.</summary>
    public static string EachWay(float octaves)
    {
        float a = MathF.Abs(octaves);
        if (a < 0.005f) return "no sweep";
        return "±" + a.ToString(a < 10 ? "0.##" : "0.#", CultureInfo.InvariantCulture) + " oct";
    }
}
