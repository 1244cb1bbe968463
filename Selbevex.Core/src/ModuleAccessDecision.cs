namespace Selbevex.Core;

/// <summary>
/// The sandbox's decision for one module and one person. <see cref="Reason"/> is one of
/// author, licensed, listen-only, licence-required, sign-in-to-verify, entitlement-expired.
/// </summary>
public sealed record ModuleAccessDecision(bool CanOpenGraph, bool CanRemix, string Reason);
