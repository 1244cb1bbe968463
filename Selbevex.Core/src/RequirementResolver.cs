/*
 * Holds the facts known about each module a project needs, the per-module decision built from
 * them, and the project-wide grouping the purchases screen reads. Each ModuleRequirement derives
 * its flags from its State, its Facts and the permissions on its Ref. ModuleRequirementSet folds
 * those flags over every module. Missing and Installable build a new list on each read.
 */
using System;
using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>
/// What the catalogue, the licence manifest and this machine say about one module a project needs.
/// </summary>
public sealed record ModuleStoreFacts
{
    public string Flc { get; init; } = "";

    public bool Installed { get; init; }

    public int InstalledLatest { get; init; }

    public bool Entitled { get; init; }

    public bool Revoked { get; init; }

    public string? RevokedReason { get; init; }

    public bool InCatalogue { get; init; }

    public decimal Price { get; init; }

    public string? LicenceFlc { get; init; }

    public string? MinAppVersion { get; init; }

    public int LatestVersion { get; init; }

    public int LatestCompatibleVersion { get; init; }

    public long PackageBytes { get; init; }

    public string? DemoUrl { get; init; }

    /// <summary>
    /// ModuleRequirement reads this only when the state is ListenOnly, where an open session makes
    /// the module count as satisfied.
    /// </summary>
    public bool ListenSessionOpen { get; init; }
}

/// <summary>
/// The decision for one module a project needs, and what can be done about it from here.
/// </summary>
public sealed record ModuleRequirement(
    ModuleRef Ref,
    ModuleResolutionState State,
    ModuleStoreFacts Facts,
    bool CanHear,
    string ReasonKey)
{
    /// <summary>
    /// Only two cases count as satisfied: the module is installed, or it is ListenOnly with a
    /// listen session open.
    /// </summary>
    public bool Satisfied => State == ModuleResolutionState.Installed || ListenReady;

    public bool ListenReady => State == ModuleResolutionState.ListenOnly && Facts.ListenSessionOpen;

    /// <summary>
    /// A listen grant is wanted only for modules that are still unsatisfied and ListenOnly or
    /// Unavailable, and whose Ref permissions do not already give LicenceToHear. A missing
    /// permissions object is read as a default ModulePermissions.
    /// </summary>
    public bool WantsListenGrant =>
        !Satisfied
        && !(Ref.Permissions ?? new ModulePermissions()).LicenceToHear
        && State is ModuleResolutionState.ListenOnly or ModuleResolutionState.Unavailable;

    public bool CanInstallNow =>
        State == ModuleResolutionState.EntitledNotInstalled || State == ModuleResolutionState.NeedsRefresh;

    public bool CanClaim => State == ModuleResolutionState.FreeClaimable;

    /// <summary>
    /// A ListenOnly module is buyable only when it is in the catalogue with a price above zero, so
    /// a free catalogue entry is not offered for sale here.
    /// </summary>
    public bool CanBuy =>
        State == ModuleResolutionState.Paid
        || (State == ModuleResolutionState.ListenOnly && Facts.InCatalogue && Facts.Price > 0m);

    /// <summary>
    /// A blank display name falls back to the product code.
    /// </summary>
    public string Name => !string.IsNullOrWhiteSpace(Ref.Name) ? Ref.Name : Ref.ProductCode;

    public string AuthorName => Ref.AuthorName;
}

/// <summary>
/// Every module a project needs, grouped the way the purchases screen asks about them.
/// </summary>
public sealed record ModuleRequirementSet(IReadOnlyList<ModuleRequirement> Modules)
{
    /// <summary>
    /// Shared instance with no modules, which reports Satisfied as true and every list as empty.
    /// </summary>
    public static readonly ModuleRequirementSet Empty = new(Array.Empty<ModuleRequirement>());

    public bool Satisfied
    {
        get
        {
            // Stops at the first unsatisfied module, so an empty set is satisfied.
            foreach (var module in Modules)
            {
                if (!module.Satisfied)
                {
                    return false;
                }
            }

            return true;
        }
    }

    public IReadOnlyList<ModuleRequirement> Missing => Filter(m => !m.Satisfied);

    /// <summary>
    /// Claimable free modules are grouped with ones that can be installed now, since both can be
    /// fetched without a purchase.
    /// </summary>
    public IReadOnlyList<ModuleRequirement> Installable => Filter(m => m.CanInstallNow || m.CanClaim);

    public bool AnyPurchasable => Exists(m => m.CanBuy);

    public bool NeedsSignIn => Exists(m => m.State == ModuleResolutionState.NeedsSignIn);

    private IReadOnlyList<ModuleRequirement> Filter(Func<ModuleRequirement, bool> predicate)
    {
        var matches = new List<ModuleRequirement>();
        foreach (var module in Modules)
        {
            if (predicate(module))
            {
                matches.Add(module);
            }
        }

        return matches;
    }

    private bool Exists(Func<ModuleRequirement, bool> predicate)
    {
        foreach (var module in Modules)
        {
            if (predicate(module))
            {
                return true;
            }
        }

        return false;
    }
}
