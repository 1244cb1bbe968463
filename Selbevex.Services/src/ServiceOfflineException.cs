using System;

namespace Selbevex.Services;

/// <summary>
/// Thrown instead of sending a request when this build has no network access for
/// services.
/// </summary>
public sealed class ServiceOfflineException(string message) : Exception(message);
