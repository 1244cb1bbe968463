namespace Selbevex.Core;

/// <summary>What a user is granted for a module.</summary>
public enum ModuleGrant
{
    /// <summary>
    /// None is the first value, meaning no grant.
    /// </summary>
    None,
    Own,
    Listen,
    Author,
    /// <summary>A bought module is owned.</summary>
    Purchase = Own,
}
