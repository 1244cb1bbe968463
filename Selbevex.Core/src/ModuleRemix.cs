/*
 * Builds the wording and the module definitions the editor uses when a store module's graph is
 * changed. Verdict chooses the branch: a remix that credits the parent module, an edit of the
 * author's own module, or a read-only view. Prepare and PrepareOwnEdit turn a snapshot into the
 * matching definition for the first two branches, and AsVersionOf gives a definition carrying the
 * parent's identity. The string methods all fall back to neutral wording through Describe, NameOf
 * and AuthorOf when the parent, its name or its author name is missing.
 */
using System;
using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>
/// Forking a store module, either into a remix that credits its author or into the next version
/// of the author's own module, and the wording the editor shows around it.
/// </summary>
public static class ModuleRemix
{
    /// <summary>
    /// Null when the definition, its Origin or its RemixOf link is null, so a definition without an
    /// origin is never treated as a remix.
    /// </summary>
    public static ModuleRef? ParentOf(ModuleDefinition? definition) => definition?.Origin?.RemixOf;

    public static bool IsRemix(ModuleDefinition? definition) => ParentOf(definition) != null;

    /// <summary>
    /// Checks run in a fixed order, so the first failing one wins. A decision whose Reason is
    /// "author" yields EditOwn even when CanRemix is false, because the author check comes before
    /// the remix check.
    /// </summary>
    public static ForkVerdict Verdict(ModuleRef? reference, ModuleAccessDecision? decision)
    {
        if (reference == null)
        {
            return ForkVerdict.NotReferenced;
        }

        if (decision == null || !decision.CanOpenGraph)
        {
            return ForkVerdict.NoAccess;
        }

        if (string.Equals(decision.Reason, "author", StringComparison.Ordinal))
        {
            return ForkVerdict.EditOwn;
        }

        if (!decision.CanRemix)
        {
            return ForkVerdict.RemixNotAllowed;
        }

        return ForkVerdict.Fork;
    }

    public static string NameFor(string? parentName)
    {
        // Trimming first means a whitespace-only name falls back to "Remix", while "  Drums "
        // becomes "Drums (remix)".
        var trimmed = (parentName ?? "").Trim();
        return string.IsNullOrEmpty(trimmed) ? "Remix" : trimmed + " (remix)";
    }

    public static string Title(ModuleRef? parent)
    {
        if (parent == null)
        {
            return "";
        }

        var name = string.IsNullOrWhiteSpace(parent.Name) ? "a store module" : parent.Name;
        return "Remix of " + name + " by " + AuthorOf(parent);
    }

    public static string Terms(ModuleRef? parent)
    {
        // With no parent, the permissions come from a fresh ModulePermissions, so the wording
        // follows that type's default values.
        var permissions = parent?.Permissions ?? new ModulePermissions();
        if (!permissions.RemixAllowed)
        {
            return AuthorOf(parent) + " does not allow remixes of this module.";
        }

        if (!permissions.RemixSaleAllowed)
        {
            return "Their terms allow remixes, but a remix must be free.";
        }

        // A zero or negative percentage is worded as no royalty. Only a positive value is printed,
        // for example 15 gives "15% of each sale going to …".
        if (permissions.RemixRoyaltyPercent <= 0)
        {
            return "Their terms allow remixes, and a remix may be sold with no royalty owed.";
        }

        return "Their terms allow remixes, and a remix may be sold with "
            + permissions.RemixRoyaltyPercent + "% of each sale going to " + AuthorOf(parent) + ".";
    }

    public static string AboutToFork(ModuleRef? parent) =>
        "This is " + Describe(parent)
        + ", from the store. Changing its graph makes a remix — a copy of your own that credits them. "
        + Terms(parent);

    public static string Forked(ModuleRef? parent) =>
        "You are editing a copy of " + Describe(parent) + ". " + Terms(parent)
        + " Undo removes the fork and restores the store version.";

    public static string ReadOnly(ModuleRef? parent) =>
        AuthorOf(parent) + " does not allow remixes of " + NameOf(parent)
        + ", so this graph is read-only. You can look at how it is built, and everything it exposes stays yours to turn and automate.";

    /// <summary>Turns a snapshot of a store module into a new module that names it as its parent.</summary>
    public static ModuleDefinition Prepare(ModuleDefinition snapshot, ModuleRef parent)
    {
        // Prepare changes the snapshot it is given and returns that same object. A new Guid
        // separates the remix from its parent, and Origin records the parent with PublishedAs
        // cleared.
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(parent);

        snapshot.Id = Guid.NewGuid();
        snapshot.Name = NameFor(parent.Name);
        snapshot.Origin = new ModuleOrigin { RemixOf = parent, PublishedAs = null };
        return snapshot;
    }

    /// <summary>Turns a snapshot of the author's own store module into a working copy of that module.</summary>
    public static ModuleDefinition PrepareOwnEdit(ModuleDefinition snapshot, ModuleRef parent)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(parent);

        // The snapshot takes over the parent's ModuleId, so it is the same module rather than a
        // new one. Origin is cleared so IsRemix reports false for it.
        snapshot.Id = parent.ModuleId;
        // A blank parent name keeps the snapshot's own name instead of blanking it.
        if (!string.IsNullOrWhiteSpace(parent.Name))
        {
            snapshot.Name = parent.Name;
        }

        snapshot.Origin = null;
        return snapshot;
    }

    /// <summary>A copy of <paramref name="definition"/> that carries the identity of <paramref name="parent"/>.</summary>
    public static ModuleDefinition AsVersionOf(ModuleDefinition definition, ModuleRef parent)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(parent);

        // The fields are set on the object returned by ShallowCopy, not on the definition passed
        // in. The name falls back to the definition's own name when the parent's is blank.
        var copy = definition.ShallowCopy();
        copy.Id = parent.ModuleId;
        copy.Name = string.IsNullOrWhiteSpace(parent.Name) ? definition.Name : parent.Name;
        copy.Origin = null;
        return copy;
    }

    public static string AboutToEditOwn(ModuleRef? parent)
    {
        // The current version is shown only when positive, and the offered version is one higher.
        // Version 3 gives " v3" and "v4", while a null parent gives no current version and "v1".
        var version = parent != null && parent.Version > 0 ? " v" + parent.Version : "";
        return "This is your module " + NameOf(parent) + version
            + ". Changing its graph makes a working copy you can publish as v" + ((parent?.Version ?? 0) + 1)
            + " of it. For a separate module that credits this one, use File › Make a remix instead…";
    }

    public static string ConfirmRemix(ModuleRef? parent) =>
        "A remix is a separate module with its own store listing that credits " + NameOf(parent)
        + ". It is published as a new product, not as the next version of " + NameOf(parent) + ". Ctrl+Z undoes it.";

    /// <summary>Why the store would refuse to publish a remix of <paramref name="parent"/> at <paramref name="price"/>.</summary>
    public static IReadOnlyList<string> PublishRefusals(ModuleRef? parent, decimal price)
    {
        var refusals = new List<string>();
        // No parent means there is nothing to check, so an empty list comes back.
        if (parent == null)
        {
            return refusals;
        }

        var permissions = parent.Permissions ?? new ModulePermissions();
        if (!permissions.RemixAllowed)
        {
            refusals.Add(AuthorOf(parent) + " does not allow remixes of " + NameOf(parent)
                + " to be published. This module can stay in your own songs, but the store will refuse it.");
            // Returning early here means a module that forbids remixes gets only this one refusal,
            // even if a price is also set.
            return refusals;
        }

        // A price of zero or below is never refused on sale terms.
        if (price > 0m && !permissions.RemixSaleAllowed)
        {
            refusals.Add(NameOf(parent) + "'s terms say a remix of it must be free. Set the price to 0, or ask "
                + AuthorOf(parent) + " to allow remix sales.");
        }

        return refusals;
    }

    public static string PublishSummary(ModuleRef? parent, decimal price)
    {
        if (parent == null)
        {
            return "";
        }

        var permissions = parent.Permissions ?? new ModulePermissions();
        var prefix = Describe(parent) + " · ";
        // Only a price above zero can owe anything. Price 5 with royalty 10 names the 10% share,
        // price 5 with royalty 0 says no royalty, and price 0 or below reads as free whatever the
        // royalty.
        if (price > 0m && permissions.RemixRoyaltyPercent > 0)
        {
            return prefix + permissions.RemixRoyaltyPercent + "% of each sale goes to " + AuthorOf(parent) + ".";
        }

        if (price > 0m)
        {
            return prefix + "no royalty owed on a sale.";
        }

        return prefix + "free, so nothing is owed.";
    }

    public static string Describe(ModuleRef? parent)
    {
        if (parent == null)
        {
            return "a store module";
        }

        // A version of zero or below is left out, so a parent at version 0 reads "Name by Author".
        return NameOf(parent) + (parent.Version > 0 ? " v" + parent.Version : "") + " by " + AuthorOf(parent);
    }

    private static string NameOf(ModuleRef? parent) =>
        !string.IsNullOrWhiteSpace(parent?.Name) ? parent.Name : "that module";

    private static string AuthorOf(ModuleRef? parent) =>
        !string.IsNullOrWhiteSpace(parent?.AuthorName) ? parent.AuthorName : "its author";
}
