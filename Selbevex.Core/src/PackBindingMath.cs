namespace Selbevex.Core;

/// <summary>
/// Decides whether a channel bound to a pack may accept loop content.
/// </summary>
public static class PackBindingMath
{
    /// <summary>
    /// May <paramref name="target"/> accept a loop claimed as <paramref name="content"/>:
    /// unlocked targets accept anything; a locked target accepts its own pack's group, or content
    /// authored by a channel that one of <paramref name="target"/>'s own descendants is bound to.
    /// </summary>
    /// <param name="channels">Flat preorder of <paramref name="target"/>'s tree.</param>
    /// <param name="reason">Set only on false — a message suitable as a drag-refusal tooltip.</param>
    public static bool Accepts(IReadOnlyList<Channel> channels, Channel target, PackContentRef content, out string reason)
    {
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(target);
        reason = "";

        var binding = target.Pack;
        // A missing binding or an unlocked one puts no restriction on the channel. The reason is
        // left empty on this path too.
        if (binding is null || !binding.Locked) return true;

        // Content from the same pack matches only when its group also matches. Groups compare
        // ignoring case, and a null group counts as empty, so an ungrouped binding accepts
        // ungrouped content.
        if (content.PackId is { } owner && owner == binding.PackId && GroupMatches(content.Group, binding.Group))
            return true;

        // Guid.Empty means the content has no source channel. It is excluded here because it would
        // otherwise match any descendant whose binding also has no source.
        if (content.SourceChannelId != Guid.Empty && IsOwnDescendantBinding(channels, target, content.SourceChannelId))
            return true;

        // When the binding has no group name, a generic message is used so the tooltip does not
        // show an empty group.
        reason = !string.IsNullOrEmpty(binding.Group)
            ? $"This channel is locked to the {binding.Group} loops of its pack — unlock it to drop anything else."
            : "This channel is locked to its pack — unlock it to drop anything else.";
        return false;
    }

    /// <summary>The same question with the reason text dropped — for callers that only want yes/no.</summary>
    public static bool Accepts(IReadOnlyList<Channel> channels, Channel target, PackContentRef content)
        => Accepts(channels, target, content, out _);

    /// <summary>
    /// What a channel would claim as loop content: its own <see cref="Channel.Pack"/> binding's pack,
    /// group and source channel — <see cref="PackContentRef.None"/> when the channel carries no binding.
    /// </summary>
    public static PackContentRef ContentOf(Channel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        var binding = channel.Pack;
        if (binding is null) return PackContentRef.None;
        return new PackContentRef(binding.PackId, binding.Group, binding.SourceChannelId);
    }

    /// <summary>
    /// The nearest channel with a <i>locked</i> <see cref="Channel.Pack"/> at or above <paramref name="channel"/>,
    /// stopping at the master. Null when nothing locked binds <paramref name="channel"/>.
    /// </summary>
    public static Channel? LockedScopeOf(IReadOnlyList<Channel> channels, Channel channel)
    {
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(channel);

        // A channel whose own binding is locked is its own scope, even when it is the master,
        // since the master check applies only to ancestors.
        if (channel.Pack is { Locked: true }) return channel;
        foreach (var ancestor in ChannelTreeMath.AncestorsOf(channels, channel))
        {
            // The master's lock never scopes the channels beneath it, so the walk stops there and
            // returns null.
            if (ancestor.IsMaster) break;
            if (ancestor.Pack is { Locked: true }) return ancestor;
        }
        return null;
    }

    static bool GroupMatches(string? a, string? b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);

    static bool IsOwnDescendantBinding(IReadOnlyList<Channel> channels, Channel target, Guid sourceChannelId)
    {
        // Only descendants are checked, not the target itself. The order depends on
        // ChannelTreeMath.DescendantsOf over the preorder list.
        foreach (var descendant in ChannelTreeMath.DescendantsOf(channels, target))
        {
            if (descendant.Pack is { } binding && binding.SourceChannelId == sourceChannelId) return true;
        }
        return false;
    }
}
