namespace Selbevex.Services;

/// <summary>What a sign-in's loopback redirect received: the address, or null, and a status line.</summary>
public sealed record LoopbackReceivedRequest(string? Url, string Status);
