/*
 * A minimal plug-in service with a fixed id, name, description and website and one wave-source
 * capability; connecting only sets the state to Connected and completes at once.
 */
using Selbevex.Services;

namespace Selbevex.Tests.Plugin;

/// <summary>The smallest service a plug-in can hold.</summary>
public sealed class PluginService : ServiceBase
{
    public override string Id => "test-plugin";
    public override string Name => "Test plug-in";
    public override string Description => "A plug-in the loader finds.";
    public override string Website => "https://example.org/";
    public override ServiceCapabilities Capabilities => ServiceCapabilities.WaveSource;

    public override Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        State = ServiceConnectionState.Connected;
        return Task.CompletedTask;
    }
}
