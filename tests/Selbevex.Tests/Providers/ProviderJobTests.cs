/*
 * Drives the four provider plug-ins end to end against a local HTTP server, built by StandInHost,
 * that answers each provider's API from temporary audio and drive folders and records every
 * request. One test starts the studio as a separate dotnet process. It hands that process a
 * settings file whose proxyBase points at the server, then reads its standard error for plug-in
 * load lines. The other tests register one provider in the host's registry and connect it. They
 * then search, browse, fetch audio, sign in or work on storage, checking both the returned data
 * and the requests the server recorded. Each test builds and disposes its own host, so no state
 * passes between tests.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Selbevex.Services;
using Selbevex.Services.Storage;
using Selbevex.Studio;

namespace Selbevex.Tests.Providers;

public class ProviderJobTests
{
    [Fact]
    public void The_start_finds_registers_and_connects_the_four_plugins_in_services()
    {
        using var host = new StandInHost();
        // The fresh data folder holds only this settings file, so the child process takes the
        // proxy base, the enabled switches and the Openverse client pair from it alone.
        var data = Directory.CreateTempSubdirectory().FullName;
        // Keys are the service id and the setting name joined by '/'. With the Openverse client id
        // and secret present, connecting Openverse requests a token, which the last assertion
        // looks for.
        File.WriteAllText(Path.Combine(data, StudioServices.SettingsFileName), JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["proxyBase"] = host.Server.ProxyBase, ["enabled/freesound"] = "true", ["enabled/openverse"] = "true",
            ["openverse/clientId"] = "id", ["openverse/clientSecret"] = "secret",
        }));
        // A process of its own, so the plug-ins are not already loaded by another test.
        var dotnet = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath : "dotnet";
        // The studio gets a project path that does not exist and an output path; nothing is read
        // back from the output, only the log written while it starts. The data folder reaches it
        // through the environment variable.
        var start = new ProcessStartInfo(dotnet, [Path.Combine(AppContext.BaseDirectory, "Selbevex.Studio.dll"), Path.Combine(data, "none.ezproj"), Path.Combine(data, "out.ezproj")])
        {
            RedirectStandardError = true,
            Environment = { [StudioServices.DataFolderVariable] = data },
        };
        using var process = Process.Start(start);
        // Standard error is read to the end before WaitForExit, because waiting first can block if
        // the child fills the redirected pipe.
        var log = process.StandardError.ReadToEnd();
        process.WaitForExit();

        // Each plug-in assembly, named Selbevex.Services.Providers plus the provider name, must
        // report exactly one loaded service.
        foreach (var name in new[] { "Freesound", "Openverse", "GoogleDrive", "InternetArchive" })
            Assert.Contains($"[services] loaded 1 service(s) from Selbevex.Services.Providers.{name}", log);
        Assert.DoesNotContain("would not register", log);
        // The two switched on connected through the stand-in: Freesound's probe, Openverse's token.
        Assert.Contains(host.Requests, r => r.Url.AbsoluteUri.StartsWith("https://freesound.org/apiv2/search/text/"));
        Assert.Contains(host.Requests, r => r.Url.AbsoluteUri == "https://api.openverse.org/v1/auth_tokens/token/");
    }

    [Fact]
    public async Task Freesound_searches_pages_browses_a_tag_previews_and_downloads_the_original_after_a_pasted_code()
    {
        using var host = new StandInHost();
        // Five kick files make the search total 5; the single flac sits in a separate "pad" folder
        // for browsing.
        for (var i = 0; i < 5; i++) host.Sound($"kick/kick-{i}.wav", StandInHost.Wav());
        host.Sound("pad/warm.flac", StandInHost.Flac());
        var freesound = host.Register("freesound");
        var source = (IWaveSource)freesound;
        await host.Registry.ConnectEnabledAsync();
        Assert.Equal(ServiceConnectionState.Connected, freesound.State);

        // Skip 2 and Take 2 over the five kick files give the third and fourth, kick-2 and kick-3,
        // while TotalCount still counts all five.
        var page = await source.SearchAsync(new WaveQuery { Text = "kick", Skip = 2, Take = 2 });
        Assert.Equal(5, page.TotalCount);
        Assert.Equal(["kick-2.wav", "kick-3.wav"], page.Items.Select(i => i.Name));
        // An empty query browses the root. The node named Pads is then opened by its Id and holds
        // only the flac, tagged "pad".
        var root = await source.BrowseAsync(new WaveQuery());
        var pads = root.Nodes.Single(n => n.Name == "Pads");
        Assert.True(pads.HasChildren);
        var pad = await source.BrowseAsync(new WaveQuery { NodeId = pads.Id, Take = 10 });
        var item = Assert.Single(pad.Items);
        Assert.Equal(["pad"], item.Tags);

        Assert.NotNull(await source.GetPreviewAsync(item));
        // Not signed in: the full audio is the preview.
        Assert.Equal(48000, (await source.GetAudioAsync(item)).SampleRate);
        Assert.DoesNotContain(host.Requests, r => r.Url.AbsolutePath.EndsWith("/download/"));

        // The verification page is fetched through ResolveUrl, as a browser would see it. The code
        // shown there is pulled out with a regex and set as PastedValue, and a single PollAsync
        // then finishes the sign-in.
        var session = await freesound.Authenticator.BeginSignInAsync();
        var shown = await host.Browser.GetStringAsync(host.Environment.ResolveUrl("freesound", session.VerificationUrl));
        session.PastedValue = Regex.Match(shown, @"code: (\w+)").Groups[1].Value;
        var status = await freesound.Authenticator.PollAsync(session);
        Assert.Equal(Environment.UserName, status.Account?.DisplayName);

        Assert.NotNull(await source.GetAudioAsync(item));
        // Once signed in, the same item is fetched from a /download/ path carrying a Bearer token.
        Assert.Contains(host.Requests, r => r.Url.AbsolutePath.EndsWith("/download/") && r.Headers["Authorization"].StartsWith("Bearer "));
    }

    [Fact]
    public async Task Openverse_searches_fetches_a_results_audio_and_with_client_credentials_its_token_raises_the_page_size()
    {
        using var host = new StandInHost();
        // Twenty-five matching files exceed the 20 items an anonymous search returns below.
        for (var i = 0; i < 25; i++) host.Sound($"rain/rain-{i:00}.wav", StandInHost.Wav());
        var openverse = host.Register("openverse");
        // Only Openverse is registered, so the registry's single wave source is this provider.
        var source = Assert.Single(host.Registry.WaveSources()).Source;
        await host.Registry.ConnectEnabledAsync();

        var anonymous = await source.SearchAsync(new WaveQuery { Text = "rain", Take = 50 });
        // Asking for 50 gives 20 items while TotalCount still reports all 25.
        Assert.Equal((25, 20), (anonymous.TotalCount, anonymous.Items.Count));
        // 44100 is the rate Wav() writes.
        Assert.Equal(44100, (await source.GetAudioAsync(anonymous.Items[0])).SampleRate);

        host.Settings["openverse/clientId"] = "id";
        host.Settings["openverse/clientSecret"] = "secret";
        // Reconnecting after the client pair is set obtains a token; the same 50-row search then
        // returns all 25 items.
        await host.Registry.ReconnectAsync(openverse.Id);
        var signed = await source.SearchAsync(new WaveQuery { Text = "rain", Take = 50 });
        Assert.Equal(25, signed.Items.Count);
    }

    [Fact]
    public async Task Internet_archive_searches_items_lists_an_items_audio_files_and_fetches_them_decoded()
    {
        using var host = new StandInHost();
        // The two audio files and a text file under nature/field form one item, and drums/kick.wav
        // forms another; the text file must not appear among the audio files.
        host.Sound("nature/field/rain.wav", StandInHost.Wav());
        host.Sound("nature/field/wind.flac", StandInHost.Flac());
        host.Sound("nature/field/notes.txt", "recorded outside"u8.ToArray());
        host.Sound("drums/kick.wav", StandInHost.Wav());
        var archive = host.Register("internet-archive");
        var source = Assert.Single(host.Registry.WaveSources()).Source;
        await host.Registry.ConnectEnabledAsync();

        // Search returns items as nodes rather than files: the match is the item with Id
        // "nature-field" and name "field".
        var found = await source.SearchAsync(new WaveQuery { Text = "rain", Take = 10 });
        var node = Assert.Single(found.Nodes);
        Assert.Equal(("nature-field", "field", true), (node.Id, node.Name, node.HasChildren));
        var files = await source.BrowseAsync(new WaveQuery { NodeId = node.Id, Take = 10 });
        // Listing the item gives rain and wind only, named without extensions; notes.txt is left
        // out.
        Assert.Equal(["rain", "wind"], files.Items.Select(i => i.Name));
        // A fetched wav and flac decode to their samples.
        var audio = new[] { await source.GetAudioAsync(files.Items[0]), await source.GetAudioAsync(files.Items[1]) };
        Assert.Equal([44100, 48000], audio.Select(a => a.SampleRate));
        // Wav() and Flac() encode the same Left/Right tone, so both decode to each short divided
        // by 32768; for example 12000 becomes about 0.366.
        Assert.All(audio, a => Assert.Equal(StandInHost.Left.Select(s => s / 32768f), a.Left));
        Assert.All(audio, a => Assert.Equal(StandInHost.Right.Select(s => s / 32768f), a.Right));

        host.Settings["internet-archive/collection"] = "nature";
        // With the collection set to "nature", a search with no text lists only the nature item,
        // not drums.
        Assert.Equal(["nature-field"], (await source.SearchAsync(new WaveQuery { Take = 10 })).Nodes.Select(n => n.Id));
        // A search its caller cancels ends cancelled and leaves the service as it was, not offline.
        var state = archive.State;
        // The token is already cancelled when the search starts.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => source.SearchAsync(new WaveQuery { Text = "wind", Take = 10 }, new CancellationToken(true)));
        Assert.Equal(state, archive.State);
    }

    [Fact]
    public async Task Google_drive_signs_in_then_writes_lists_reads_moves_creates_a_folder_deletes_and_checks_existence()
    {
        using var host = new StandInHost();
        var drive = host.Register("google-drive");
        var storage = Assert.Single(host.Registry.SongStorages()).Storage;
        // SignInDriveAsync sets the client id and secret, reconnects, follows the consent page to
        // the loopback redirect and polls until sign-in ends.
        var status = await host.SignInDriveAsync(drive);
        Assert.Equal(Environment.UserName, status.Account?.DisplayName);

        byte[] song = [1, 2, 3, 4];
        await storage.WriteAsync("Songs/first.ezproj", song, new SongWriteMetadata());
        var entry = Assert.Single((await storage.ListAsync("Songs")).Entries);
        // The size is the 4 bytes just written.
        Assert.Equal(("Songs/first.ezproj", 4L), (entry.Path, entry.Size));
        Assert.Equal(song, await storage.ReadAsync(entry));

        await storage.MoveAsync(entry, "Archive/renamed.ezproj");
        await storage.CreateFolderAsync("Songs/Drafts");
        // After the move, Songs holds only the new Drafts folder; the moved file is gone from it.
        Assert.Equal(["Drafts"], (await storage.ListAsync("Songs")).Entries.Select(e => e.Name));
        var moved = Assert.Single((await storage.ListAsync("Archive")).Entries);
        // The moved bytes are checked directly in the host's drive folder, so the move happened on
        // the server, not only in the listing.
        Assert.Equal(song, File.ReadAllBytes(Path.Combine(host.Drive, "Archive", "renamed.ezproj")));
        Assert.True(await storage.ExistsAsync("Archive/renamed.ezproj"));

        await storage.DeleteAsync(moved);
        Assert.False(await storage.ExistsAsync("Archive/renamed.ezproj"));
        // Deleting the file leaves the Drafts folder, created separately, in place.
        Assert.True(Directory.Exists(Path.Combine(host.Drive, "Songs", "Drafts")));
    }
}
