namespace Selbevex.Core;

/// <summary>
/// Pure channel-tree maths: one master at the root, every other channel
/// nested below it through its parent link. Lookups scan the flat channel
/// list; cyclic or broken links never make a traversal loop forever.
/// </summary>
public static class ChannelTreeMath {

    /// <summary>The song's master, or null when there is none.</summary>
    public static Channel? Master(IReadOnlyList<Channel> channels) {
        ArgumentNullException.ThrowIfNull(channels);
        // The first channel flagged as master wins; any later one is treated as an ordinary root.
        foreach (var channel in channels)
            if (channel.IsMaster)
                return channel;
        return null;
    }

    /// <summary>The channel's direct parent, or null for the master / a broken link.</summary>
    public static Channel? ParentOf(IReadOnlyList<Channel> channels, Channel channel) {
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(channel);
        return channel.ParentId is { } parentId ? ById(channels, parentId) : null;
    }

    /// <summary>Distance from the root (the root itself is 0). Counting stops at a
    /// broken link or where a cycle (only possible in a corrupt graph) repeats.</summary>
    public static int DepthOf(IReadOnlyList<Channel> channels, Channel channel) {
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(channel);
        var depth = 0;
        // Seeding with the channel's own id stops a cycle through it after one lap; a chain A to B
        // to A gives a depth of 1.
        var seen = new HashSet<Guid> { channel.Id };
        var current = channel;
        while (current.ParentId is { } parentId) {
            var parent = ById(channels, parentId);
            // The count stops at the last channel that was found, so a broken link leaves the
            // depth short rather than failing.
            if (parent is null || !seen.Add(parent.Id)) break;
            depth++;
            current = parent;
        }
        return depth;
    }

    /// <summary>Direct children of a parent; a master is never listed.</summary>
    public static List<Channel> ChildrenOf(IReadOnlyList<Channel> channels, Guid parentId) {
        ArgumentNullException.ThrowIfNull(channels);
        var children = new List<Channel>();
        foreach (var channel in channels)
            if (channel.ParentId == parentId && !channel.IsMaster)
                children.Add(channel);
        return children;
    }

    /// <summary>Every channel below <paramref name="channel"/>, depth-first pre-order; a
    /// malformed cyclic link cannot loop forever.</summary>
    public static List<Channel> DescendantsOf(IReadOnlyList<Channel> channels, Channel channel) {
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(channel);
        var descendants = new List<Channel>();
        var visited = new HashSet<Guid> { channel.Id };
        AppendSubtree(channels, channel.Id, descendants, visited);
        return descendants;
    }

    /// <summary>The parent chain, direct parent first; stops at the root, a broken
    /// link, or a malformed cycle.</summary>
    public static List<Channel> AncestorsOf(IReadOnlyList<Channel> channels, Channel channel) {
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(channel);
        var ancestors = new List<Channel>();
        var seen = new HashSet<Guid> { channel.Id };
        var current = channel;
        while (current.ParentId is { } parentId) {
            var parent = ById(channels, parentId);
            if (parent is null || !seen.Add(parent.Id)) break;
            ancestors.Add(parent);
            current = parent;
        }
        return ancestors;
    }

    /// <summary>True when <paramref name="candidateId"/> lies strictly below <paramref name="ancestorId"/>.</summary>
    public static bool IsDescendantOf(IReadOnlyList<Channel> channels, Guid candidateId, Guid ancestorId) {
        ArgumentNullException.ThrowIfNull(channels);
        // A channel is not its own descendant.
        if (candidateId == ancestorId) return false;
        var candidate = ById(channels, candidateId);
        // An unknown candidate id is treated as not below anything.
        if (candidate is null) return false;
        foreach (var ancestor in AncestorsOf(channels, candidate))
            if (ancestor.Id == ancestorId) return true;
        return false;
    }

    /// <summary>
    /// Channels in display order: master first, then depth-first pre-order
    /// that keeps each subtree together — a sub-channel's children sit directly
    /// beneath it and its siblings stay in stored relative order. Channels not
    /// reached from the master follow in stored order, each with its own subtree.
    /// </summary>
    public static List<Channel> FlattenPreOrder(IReadOnlyList<Channel> channels) {
        ArgumentNullException.ThrowIfNull(channels);
        var flat = new List<Channel>(channels.Count);
        var visited = new HashSet<Guid>();
        var master = Master(channels);
        if (master is not null) {
            flat.Add(master);
            visited.Add(master.Id);
            AppendSubtree(channels, master.Id, flat, visited);
        }
        // Channels not reached from the master, such as orphans or members of a cycle, are
        // appended in stored order, each followed by whatever subtree it still has, so the output
        // always has the same count as the input.
        foreach (var channel in channels)
            if (visited.Add(channel.Id)) {
                flat.Add(channel);
                AppendSubtree(channels, channel.Id, flat, visited);
            }
        return flat;
    }

    /// <summary>
    /// Make a loaded song's channel list well-formed: a child whose parent
    /// link is missing, cyclic, points at the channel itself, or at a missing
    /// channel is re-parented to the master; the master never has a parent; the
    /// flat list is then reordered into <see cref="FlattenPreOrder"/> (which also
    /// places a master that was not stored first). Returns true when anything
    /// changed.
    /// </summary>
    public static bool RepairOrder(Song song) {
        ArgumentNullException.ThrowIfNull(song);
        var channels = song.Channels;
        var master = Master(channels);
        var repaired = false;
        foreach (var channel in channels) {
            if (channel.IsMaster) {
                if (channel.ParentId is not null) {
                    channel.ParentId = null;
                    repaired = true;
                }
                continue;
            }
            // The master was handled above, so only non-master channels get here; with no master
            // at all a broken child is given no parent.
            if (NeedsReparenting(channels, channel)) {
                Guid? parentId = channel == master ? null : master?.Id;
                if (channel.ParentId != parentId) {
                    channel.ParentId = parentId;
                    repaired = true;
                }
            }
        }
        // Parent links are repaired before flattening, because the order follows those links; a
        // child re-parented above now lands under the master instead of trailing as an unreached
        // root.
        var flat = FlattenPreOrder(channels);
        // Comparison is by reference and position, so an already well-ordered list is left
        // untouched and does not count as a change.
        if (!SameOrder(channels, flat)) {
            // The list is refilled in place rather than replaced, so anything holding
            // song.Channels sees the new order.
            channels.Clear();
            channels.AddRange(flat);
            repaired = true;
        }
        return repaired;
    }

    static bool NeedsReparenting(IReadOnlyList<Channel> channels, Channel channel) {
        Guid parentId;
        // A missing link or a link to itself needs re-parenting straight away; the walk below
        // would otherwise stop at once and miss a self-link.
        if (channel.ParentId is not (Guid id) || id == channel.Id) return true;
        parentId = id;
        if (ById(channels, parentId) is null) return true;
        // The walk starts with the channel's own id in the set, so a cycle that returns to this
        // channel is caught as well as one further up.
        var seen = new HashSet<Guid> { channel.Id };
        var current = channel;
        while (current.ParentId is { } step) {
            var parent = ById(channels, step);
            if (parent is null) return true;
            // A repeated id means the chain loops; such a child is moved under the master, which
            // also breaks the loop for the others in it.
            if (!seen.Add(parent.Id)) return true;
            current = parent;
        }
        // The chain ended at a channel with no parent, such as the master.
        return false;
    }

    static void AppendSubtree(IReadOnlyList<Channel> channels, Guid parentId,
        List<Channel> into, HashSet<Guid> visited) {
        // Each level rescans the whole list, so siblings keep their stored relative order; cost
        // grows with the square of the channel count.
        foreach (var channel in channels)
            if (channel.ParentId == parentId && !channel.IsMaster && visited.Add(channel.Id)) {
                into.Add(channel);
                AppendSubtree(channels, channel.Id, into, visited);
            }
    }

    static Channel? ById(IReadOnlyList<Channel> channels, Guid id) {
        foreach (var channel in channels)
            if (channel.Id == id) return channel;
        return null;
    }

    static bool SameOrder(IReadOnlyList<Channel> a, IReadOnlyList<Channel> b) {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
            if (!ReferenceEquals(a[i], b[i])) return false;
        return true;
    }
}
