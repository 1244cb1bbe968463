using System.Text.Json;
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;
using Selbevex.StandIn;
using Selbevex.Studio;

namespace Selbevex.Tests.Central;

/// <summary>The start's services, pointed by the proxyBase setting at an in-process stand-in of central.</summary>
sealed class CentralHost : IDisposable
{
    public StandInServer Server { get; } = new();
    public CentralRoutes Routes { get; } = new();
    public StudioServices Services { get; private set; }

    public SelbevexCentralService Central => (SelbevexCentralService)Services.Registry.Find(SelbevexCentralService.ServiceId);
    public SelbevexDiscordService Discord => (SelbevexDiscordService)Services.Registry.Find(SelbevexDiscordService.ServiceId);

    public static async Task<CentralHost> StartAsync()
    {
        var host = new CentralHost();
        host.Server.Add("selbevex-central", host.Routes.AnswerAsync);
        host.Server.Add("selbevex-discord", host.Routes.AnswerAsync);
        host.Server.Start();
        var data = Directory.CreateTempSubdirectory("selbevex-central").FullName;
        File.WriteAllText(Path.Combine(data, StudioServices.SettingsFileName), JsonSerializer.Serialize(new Dictionary<string, string> { ["proxyBase"] = host.Server.ProxyBase }));
        host.Services = new StudioServices(data);
        await host.Services.StartAsync(Path.Combine(data, "no-plugins"));
        return host;
    }

    /// <summary>The user answers the approval page a browser would open: what the stand-in's website takes as a visit.</summary>
    public Task Visit(SignInSession session, string user, bool refuse = false) =>
        Services.Environment.Http.GetStringAsync(Services.Environment.ResolveUrl(SelbevexCentralService.ServiceId,
            session.VerificationUrl + "?user=" + user + (refuse ? "&answer=refuse" : "")));

    public async Task<SignInStatus> SignInAsync(string user = "you")
    {
        var session = await Central.Authenticator.BeginSignInAsync();
        await Visit(session, user);
        return await Central.Authenticator.PollAsync(session);
    }

    /// <summary>Waits up to five seconds for something the services do in the background.</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 250 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    public void Dispose() => Server.Dispose();
}
