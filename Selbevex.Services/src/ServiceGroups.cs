using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Services
{
    /// <summary>The groups the Services manager sorts services into, and how a service is sorted into one.
    ///
    /// Sorting by group rather than by service is deliberate and worth keeping. A list of services reads as
    /// a pile of things to turn off, where a list of jobs reads as the set of ways to get your music in, out
    /// and around. Nobody sets up account storage and a sound library at the same time, so presenting them
    /// together was only ever going to confuse.</summary>
    public static class ServiceGroups
    {
        /// <summary>The order in which the manager shows them.</summary>
        public static IReadOnlyList<ServiceGroup> Order { get; } = new[]
        {
            ServiceGroup.Accounts,
            ServiceGroup.Songs,
            ServiceGroup.Sounds,
            ServiceGroup.Packs,
            ServiceGroup.Sharing,
            ServiceGroup.Import,
        };

        /// <summary>Which group a service belongs in. Written out rather than derived, because the members
        /// of the groups are not what the capability names suggest: a pack service is a
        /// <see cref="ServiceCapabilities.PackStore"/>, and song storage lands in Songs, which is the
        /// clearest argument for sorting by what you use a service for.</summary>
        public static ServiceGroup Classify(ServiceCapabilities capabilities) => capabilities switch
        {
            ServiceCapabilities.SongStorage => ServiceGroup.Songs,
            ServiceCapabilities.WaveSource => ServiceGroup.Sounds,
            ServiceCapabilities.PackStore => ServiceGroup.Packs,
            ServiceCapabilities.Publish => ServiceGroup.Sharing,
            ServiceCapabilities.Import => ServiceGroup.Import,
            // Anything that is not exactly one of the jobs above, such as a service that does several,
            // lands in Accounts rather than disappearing from the manager.
            _ => ServiceGroup.Accounts,
        };

        /// <summary>
        /// The fallback keeps a group added to the enum but not to this switch showing its enum
        /// name rather than a blank label.
        /// </summary>
        public static string Label(ServiceGroup group) => group switch
        {
            ServiceGroup.Accounts => "Accounts",
            ServiceGroup.Songs => "Songs",
            ServiceGroup.Sounds => "Sounds",
            ServiceGroup.Packs => "Packs",
            ServiceGroup.Sharing => "Sharing",
            ServiceGroup.Import => "Import",
            _ => group.ToString(),
        };

        /// <summary>What a group is for, stated once so the manager and any future caller agree on it.</summary>
        public static string Description(ServiceGroup group) => group switch
        {
            ServiceGroup.Accounts => "Services that do more than one job. Sign in once and each one brings everything it offers: song storage, loop packs, sharing. Turning one off hides it everywhere but keeps you signed in; use Log out to actually sign out.",
            ServiceGroup.Songs => "Places to open and save songs: this computer, the cloud, and the demos. Each one switched on appears in File > Open and Save as.",
            ServiceGroup.Sounds => "Where samples and loops come from: your own folders and online libraries. Each one switched on appears as a source when you browse for sounds.",
            ServiceGroup.Packs => "Stores for licensed sample packs. The packs you own download from here.",
            ServiceGroup.Sharing => "Places to send a finished song, as an audio file on this computer or posted online. Each one switched on appears in File > Share.",
            ServiceGroup.Import => "Bring in songs made in other programs. Each one switched on appears in File > Import, and a dropped file of its kind is imported.",
            _ => "",
        };

        /// <summary>The groups that have at least one service in them, in <see cref="Order"/>. An empty
        /// group is left out of the rail entirely rather than shown with nothing behind it, which would
        /// look like a bug the first time it happened.</summary>
        public static IReadOnlyList<ServiceGroup> Visible(IEnumerable<ServiceCapabilities> services)
        {
            // Groups repeat freely across services; the set keeps one of each. A group missing
            // from Order is never shown, even when it has services.
            var present = new HashSet<ServiceGroup>(services.Select(Classify));
            // Returns an empty list when there are no services, which Opening turns into null.
            return Order.Where(present.Contains).ToList();
        }

        /// <summary>Which group the manager opens on: the one last looked at if it is still there, otherwise
        /// the first of them rather than nothing, which would leave an empty page on the first open.</summary>
        public static ServiceGroup? Opening(IReadOnlyList<ServiceGroup> visible, ServiceGroup? last)
            => last is { } remembered && visible.Contains(remembered) ? remembered
             : visible.Count > 0 ? visible[0]
             : null;

    }
}
