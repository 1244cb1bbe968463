namespace Selbevex.Core;

/// <summary>Whether a pack-manifest problem blocks validity or is only advisory.</summary>
public enum PackProblemKind
{
    /// <summary>Makes the pack invalid.</summary>
    Error,
    /// <summary>Advisory only; does not by itself make the pack invalid.</summary>
    Warning,
}
