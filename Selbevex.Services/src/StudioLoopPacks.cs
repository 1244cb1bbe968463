using System.Collections.Generic;
using Selbevex.Core;

namespace Selbevex.Services;

/// <summary>
/// The process-wide seam LoopPackService fills once installed — this layer cannot name that
/// class, so importers, pools and renderers reach installed loop packs through these delegates.
/// </summary>
public static class StudioLoopPacks
{
    /// <summary>
    /// Which installed packs are present on disk. Empty before LoopPackService installs.
    /// </summary>
    public static System.Func<System.Collections.Generic.IReadOnlyList<System.Guid>>? Installed
    {
        // Null until LoopPackService sets it. Ids() then returns an empty array, and Has() returns
        // false while Open is still null.
        get;
        // Each set replaces the previous delegate for the whole process; nothing here combines or
        // clears them.
        set;
    }

    /// <summary>
    /// The installed pack's members, or null when the pack is not installed.
    /// </summary>
    public static System.Func<System.Guid, LoopPackContents?>? Open { get; set; }

    /// <summary>
    /// Rehydrate a song's embedded data if it is loaded from an installed pack.
    /// </summary>
    public static System.Action<Song>? Rehydrate { get; set; }

    /// <summary>
    /// An install callback wired by LoopPackService. Returns the new pack's id.
    /// </summary>
    public static System.Func<string, byte[], string, System.Guid>? Install { get; set; }

    /// <summary>
    /// True when <see cref="Open"/> finds the pack.
    /// </summary>
    public static bool Has(System.Guid packId) => Open?.Invoke(packId) is not null;

    /// <summary>The installed pack ids (empty before install).</summary>
    public static System.Collections.Generic.IReadOnlyList<System.Guid> Ids() =>
        Installed?.Invoke() ?? Array.Empty<Guid>();
}
