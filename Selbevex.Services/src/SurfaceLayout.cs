namespace Selbevex.Services;

/// <summary>Where a wave source's own surface is drawn in the grid.</summary>
public sealed class SurfaceLayout
{
}
