/*
 * Runs central sign-in and Discord sharing against the in-process server from CentralHost. Sign-in
 * goes begin, visit, poll: a poll before the visit reports pending, and the visit's answer decides
 * whether the poll yields an account and token or a refusal. The Discord tests check that
 * publishing needs the central sign-in, that a server-side switch-off comes through after a
 * reconnect, and that one central reconnect leads to exactly one more Discord status check.
 */
using Selbevex.Services;
using Selbevex.Services.Providers.SelbevexCentral;

namespace Selbevex.Tests.Central;

public class CentralAccountTests
{
    [Fact]
    public async Task Signing_in_waits_for_approval_and_a_refused_permit_fails()
    {
        using var host = await CentralHost.StartAsync();
        var auth = host.Central.Authenticator;
        Assert.Equal(ServiceConnectionState.SignedOut, host.Central.State);

        var session = await auth.BeginSignInAsync();
        Assert.StartsWith(SelbevexCentralHosting.Website + "appconnection/", session.VerificationUrl);
        // Until the approval page has been visited, the poll stays pending.
        Assert.True((await auth.PollAsync(session)).IsPending);
        await host.Visit(session, "you");
        var status = await auth.PollAsync(session);

        Assert.Equal("you", status.Account?.DisplayName);
        Assert.Equal(ServiceConnectionState.Connected, host.Central.State);
        Assert.False(string.IsNullOrEmpty(host.Central.AuthToken));

        // A second session refused at the visit must also drop the token left by the successful
        // sign-in above.
        var refused = await auth.BeginSignInAsync();
        await host.Visit(refused, "you", refuse: true);
        status = await auth.PollAsync(refused);
        Assert.False(status.IsPending);
        Assert.Null(status.Account);
        Assert.Contains("refused", status.Message);
        Assert.Null(host.Central.AuthToken);
    }

    [Fact]
    public async Task A_song_is_shared_to_discord_under_the_central_sign_in()
    {
        using var host = await CentralHost.StartAsync();
        var song = new PublishRequest { SongName = "Tune", Author = "you", Format = AudioFormat.OggVorbis, RenderedAudio = [1, 2, 3], Attributions = ["kick by sam"] };
        // Publishing before any sign-in fails. The single entry in Routes.Shared asserted below
        // shows that this attempt sent nothing.
        Assert.False((await host.Discord.PublishAsync(song)).Success);

        await host.SignInAsync();
        var result = await host.Discord.PublishAsync(song);

        Assert.True(result.Success);
        Assert.Equal("Shared Tune to #ezm-song-sharing.", result.Message);
        // The recorded share carries the format as "ogg" and a length of 3, the three bytes of
        // RenderedAudio.
        Assert.Equal(("Tune", "you", "ogg", 3), Assert.Single(host.Routes.Shared));

        // The server stops offering Discord. The reconnect picks that up, so the next publish
        // returns the explanation and adds no second share.
        host.Routes.DiscordAvailable = false;
        await host.Services.Registry.ReconnectAsync(SelbevexDiscordService.ServiceId);
        Assert.Equal("Discord sharing isn't switched on at selbevex central yet.", (await host.Discord.PublishAsync(song)).Message);
        Assert.Single(host.Routes.Shared);
    }

    [Fact]
    public async Task Reconnecting_discord_follows_central_once()
    {
        using var host = await CentralHost.StartAsync();
        await host.SignInAsync();
        await host.Services.Registry.ReconnectAsync(SelbevexDiscordService.ServiceId);
        await host.Services.Registry.ReconnectAsync(SelbevexDiscordService.ServiceId);
        // The pause lets background checks from the two Discord reconnects settle before the
        // baseline is taken, so only the central reconnect's effect is counted.
        await Task.Delay(300);
        var before = host.Routes.DiscordStatusChecks;

        // Validating central's token again changes its account once.
        await host.Services.Registry.ReconnectAsync(SelbevexCentralService.ServiceId);
        await CentralHost.Until(() => host.Routes.DiscordStatusChecks > before);
        await Task.Delay(300);

        Assert.Equal(before + 1, host.Routes.DiscordStatusChecks);
    }
}
