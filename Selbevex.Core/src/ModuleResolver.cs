namespace Selbevex.Core;

/// <summary>
/// Works out what a song needs, and what you can do about it, from what this machine knows.
///
/// This never asks the server. It is handed a <see cref="ModuleStoreFacts"/> per module,
/// gathered by whoever called it.
///
/// Resolution order, per the contract:
///   1. removed upstream                      → <see cref="ModuleResolutionState.Removed"/>
///   2. minAppVersion above this build        → <see cref="ModuleResolutionState.NeedsNewerStudio"/>
///   3. version above what is installed       → <see cref="ModuleResolutionState.NeedsRefresh"/>
///   4. installed and licensed                → <see cref="ModuleResolutionState.Installed"/>
///   5. not signed in                         → <see cref="ModuleResolutionState.NeedsSignIn"/> or <see cref="ModuleResolutionState.ListenOnly"/>
///   6. signed in, entitled, not installed    → <see cref="ModuleResolutionState.EntitledNotInstalled"/>
///   7. has an open listen session           → <see cref="ModuleResolutionState.ListenOnly"/>
///   8. not in catalogue                     → <see cref="ModuleResolutionState.Unavailable"/>
///   9. in catalogue, free                   → <see cref="ModuleResolutionState.FreeClaimable"/>
///  10. in catalogue, paid                   → <see cref="ModuleResolutionState.Paid"/> or <see cref="ModuleResolutionState.ListenOnly"/>
///
/// The order matters. Removed is checked first so a stale install cannot keep a revoked module
/// alive; "needs newer Studio" is checked before "needs refresh" because there is no point
/// offering to install a build this app cannot run.
/// </summary>
public static class ModuleResolver
{
    /// <summary>
    /// Resolves one module. <paramref name="facts"/> is everything known about it locally.
    /// A null <paramref name="facts"/> is treated as a module this machine knows nothing about.
    /// </summary>
    public static ModuleRequirement Resolve(
        ModuleRef reference,
        ModuleStoreFacts facts,
        bool signedIn,
        string appVersion)
    {
        ArgumentNullException.ThrowIfNull(reference);

        // A fresh facts object is not revoked, not installed, not entitled and not in the
        // catalogue. A signed-in caller with no facts therefore lands on Unavailable, and a
        // signed-out one on NeedsSignIn or ListenOnly.
        facts ??= new ModuleStoreFacts { Flc = reference.ProductCode };

        // Listen-only is a licence permission, not a UI state.
        bool listenOnlyAllowed = (reference.Permissions ?? new ModulePermissions()).LicenceToHear;

        // 1. Removed. Wins over everything, including a stale install.
        if (facts.Revoked)
            return new ModuleRequirement(reference, ModuleResolutionState.Removed, facts,
                CanHear: false, ReasonKey: ModuleResolver.Reasons.Removed);

        // 2. Needs a newer Studio. Before refresh-units: there is nothing to do until the app
        // is updated.
        if (NeedsNewerStudio(facts.MinAppVersion, appVersion))
            return new ModuleRequirement(reference, ModuleResolutionState.NeedsNewerStudio, facts,
                CanHear: false, ReasonKey: ModuleResolver.Reasons.NeedsNewerStudio);

        // 3. Installed, but at an older version than this song asks for.
        if (facts.Installed && facts.InstalledLatest >= 1 &&
            reference.Version > facts.InstalledLatest)
            return new ModuleRequirement(reference, ModuleResolutionState.NeedsRefresh, facts,
                CanHear: false, ReasonKey: ModuleResolver.Reasons.VersionNotInstalled);

        // 4. Ready to run. No account is needed for this.
        if (facts.Installed && facts.InstalledLatest >= 1)
            return new ModuleRequirement(reference, ModuleResolutionState.Installed, facts,
                CanHear: true, ReasonKey: "licensed");

        // 5. Signed out and not installed: listen-only if the licence permits it, otherwise
        // the player has to sign in first.
        if (!signedIn)
        {
            // Steps 1 to 4 have already been ruled out here, so the module is not installed. A
            // signed-out player without hearing rights can do nothing until signing in.
            if (!listenOnlyAllowed)
                return new ModuleRequirement(reference, ModuleResolutionState.NeedsSignIn, facts,
                    CanHear: false, ReasonKey: "sign-in-to-verify");
            return new ModuleRequirement(reference, ModuleResolutionState.ListenOnly, facts,
                CanHear: true, ReasonKey: "listen-only");
        }

        // 6. Entitled but not on disk here.
        if (facts.Entitled)
            return new ModuleRequirement(reference, ModuleResolutionState.EntitledNotInstalled, facts,
                CanHear: listenOnlyAllowed, ReasonKey: ModuleResolver.Reasons.NotInstalled);

        // 7. Not entitled, but has an open listen session → listenable preview, nothing
        // persisted. A module whose licence does not allow listening cannot be previewed
        // while a session is open either.
        if (facts.ListenSessionOpen && listenOnlyAllowed)
            return new ModuleRequirement(reference, ModuleResolutionState.ListenOnly, facts,
                CanHear: true, ReasonKey: "listen-only");

        // 8/9/10. Not entitled and not in a session: the catalogue facts decide.
        if (!facts.InCatalogue)
            return new ModuleRequirement(reference, ModuleResolutionState.Unavailable, facts,
                listenOnlyAllowed, ReasonKey: ModuleResolver.Reasons.NotInstalled);

        // Zero or any negative price counts as free. A missing price resolves to FreeClaimable
        // when its value is zero.
        if (facts.Price <= 0m)
            // free lab/module the song needs
            return new ModuleRequirement(reference, ModuleResolutionState.FreeClaimable, facts,
                listenOnlyAllowed, ReasonKey: ModuleResolver.Reasons.NotInstalled);

        // Paid, not entitled, no session.
        if (!listenOnlyAllowed)
            return new ModuleRequirement(reference, ModuleResolutionState.Paid, facts,
                CanHear: false, ReasonKey: "licence-required");
        // Paid but hearable. The licence lets the song play, so it resolves and nothing is bought.
        return new ModuleRequirement(reference, ModuleResolutionState.ListenOnly, facts,
            CanHear: true, ReasonKey: "listen-only");
    }

    /// <summary>
    /// Resolves every module a song references. <paramref name="facts"/> supplies what is known
    /// about each product code. References with a blank product code are skipped.
    /// </summary>
    public static ModuleRequirementSet Resolve(
        Song song,
        Func<string, ModuleStoreFacts> facts,
        bool signedIn,
        string appVersion)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // A null song yields the shared empty set. Null facts still throws above, so a bad lookup
        // is caught even when there is no song.
        if (song is null) return ModuleRequirementSet.Empty;

        // References by product code, keeping the first reference for each code and raising
        // its version to the highest one any device asks for.
        var byCode = new Dictionary<string, ModuleRef>(StringComparer.OrdinalIgnoreCase);
        // Codes are kept in first-seen order, so results follow the song's device order, not the
        // dictionary's. A code repeated in another case reuses the first spelling.
        var order = new List<string>();

        foreach (var m in SongModules.ReferencedDevices(song))
        {
            var r = m.Ref;
            // Blank codes cannot be looked up, so they never reach the facts callback.
            if (string.IsNullOrWhiteSpace(r.ProductCode)) continue;
            if (!byCode.TryGetValue(r.ProductCode, out var existing))
            {
                byCode[r.ProductCode] = r;
                order.Add(r.ProductCode);
            }
            else if (r.Version > existing.Version)
                byCode[r.ProductCode] = existing with { Version = r.Version };
        }

        var list = new List<ModuleRequirement>(order.Count);
        foreach (var code in order)
        {
            var r = byCode[code];
            // A callback that returns null is handled like the single-module overload's null
            // facts.
            var f = facts(code) ?? new ModuleStoreFacts { Flc = code };
            list.Add(Resolve(r, f, signedIn, appVersion));
        }

        return new ModuleRequirementSet(list);
    }

    /// <summary>
    /// True when <paramref name="appVersion"/> is older than <paramref name="minAppVersion"/>.
    /// An unparseable version on either side is never "older" —
    /// we would rather let a song run than lock a developer out with a version they cannot fix.
    /// </summary>
    public static bool NeedsNewerStudio(string minAppVersion, string appVersion)
    {
        // A blank or malformed minimum never blocks, so modules without a minimum pass.
        if (!Changelog.TryParseVersion(minAppVersion, out _)) return false;
        if (!Changelog.TryParseVersion(appVersion, out _)) return false;
        // Versions are compared by the changelog's rules, not as strings. Equal versions are not
        // older.
        return Changelog.Compare(appVersion, minAppVersion) < 0;
    }

    /// <summary>Stable machine reasons, for diagnostics and for the fixtures that pin them.</summary>
    public static class Reasons
    {
        public const string NotInstalled = "not-installed";
        public const string VersionNotInstalled = "version-not-installed";
        public const string Removed = "removed";
        public const string NeedsNewerStudio = "needs-newer-studio";
        /// <summary>
        /// Not used by the resolver above, which returns "listen-only" for sessions.
        /// </summary>
        public const string ListenSession = "listen-session";
        public const string ListenUnavailable = "listen-unavailable";
    }
}
