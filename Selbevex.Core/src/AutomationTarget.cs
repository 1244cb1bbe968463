namespace Selbevex.Core;

/// <summary>
/// One automatable parameter: a channel, a module instance and one of its parameter ids. What a
/// lane rides, and what recording takes are keyed by.
/// </summary>
public readonly record struct AutomationTarget(Guid ChannelId, Guid ModuleInstanceId, string ParamId);
