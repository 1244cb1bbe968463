/*
 * Checks provider behaviour that depends on state carried between calls. The cases are Google
 * Drive listings right after a create or delete and listings longer than one page, and paths used
 * again after their folder was moved or deleted. They also cover which host receives the Openverse
 * token, Internet Archive results for different Skip/Take pairs, and how Freesound and Drive
 * report refused sign-ins. Each test builds its own StandInHost and registers only the providers
 * it needs. Drive is signed in through SignInDriveAsync before any storage call.
 */
using Selbevex.Services;
using Selbevex.Services.Storage;

namespace Selbevex.Tests.Providers;

/// <summary>Faults a reading reported in the providers, each shown wrong by a run before its mend.</summary>
public class ProviderSlipTests
{
    [Fact]
    public async Task Google_drive_lists_a_new_folder_and_a_deletion_at_once_and_follows_every_page()
    {
        using var host = new StandInHost();
        var drive = host.Register("google-drive");
        var storage = (ISongStorage)drive;
        await host.SignInDriveAsync(drive);
        await storage.WriteAsync("Songs/a.ezproj", [1], new SongWriteMetadata());
        var song = Assert.Single((await storage.ListAsync("Songs")).Entries);

        await storage.CreateFolderAsync("Songs/B");
        // The new folder B must show in the very next listing, next to a.ezproj.
        Assert.Equal(["B", "a.ezproj"], (await storage.ListAsync("Songs")).Entries.Select(e => e.Name));
        await storage.DeleteAsync(song);
        // The deletion must also show in the very next listing.
        Assert.Equal(["B"], (await storage.ListAsync("Songs")).Entries.Select(e => e.Name));

        // The 201 files are written straight into the drive folder. With the Songs folder they
        // make 202 root entries, a count reached only if the listing follows every page.
        for (var i = 0; i < 201; i++) File.WriteAllBytes(Path.Combine(host.Drive, $"song-{i:000}.ezproj"), [1]);
        Assert.Equal(202, (await storage.ListAsync("")).Entries.Count);
    }

    [Fact]
    public async Task Google_drive_forgets_folders_moved_or_deleted_and_lists_every_folder_a_walk_created()
    {
        using var host = new StandInHost();
        var drive = host.Register("google-drive");
        var storage = (ISongStorage)drive;
        await host.SignInDriveAsync(drive);
        // The drive starts empty.
        Assert.Empty((await storage.ListAsync("")).Entries);
        await storage.CreateFolderAsync("Projects/Live");
        // Creating a nested path makes both folders; the root shows only the top one.
        Assert.Equal(["Projects"], (await storage.ListAsync("")).Entries.Select(e => e.Name));

        await storage.CreateFolderAsync("Archive");
        var root = (await storage.ListAsync("")).Entries;
        // Projects is renamed to Gigs and Archive is deleted. The two writes then target the old
        // names, and the final check needs both files to exist on disk under new folders with
        // those names.
        await storage.MoveAsync(root.Single(e => e.Name == "Projects"), "Gigs");
        await storage.DeleteAsync(root.Single(e => e.Name == "Archive"));
        await storage.WriteAsync("Projects/setlist.ezproj", [1], new SongWriteMetadata());
        await storage.WriteAsync("Archive/again.ezproj", [1], new SongWriteMetadata());
        Assert.Equal((true, true), (File.Exists(Path.Combine(host.Drive, "Projects", "setlist.ezproj")), File.Exists(Path.Combine(host.Drive, "Archive", "again.ezproj"))));
    }

    [Fact]
    public async Task Google_drive_lists_a_folder_made_again_where_one_was_moved_or_deleted_as_empty()
    {
        using var host = new StandInHost();
        var drive = host.Register("google-drive");
        var storage = (ISongStorage)drive;
        await host.SignInDriveAsync(drive);
        await storage.CreateFolderAsync("Drafts/2025");
        await storage.CreateFolderAsync("Gigs/Live/Set1/Stems");
        Assert.Equal(["2025"], (await storage.ListAsync("Drafts")).Entries.Select(e => e.Name));
        Assert.Equal(["Stems"], (await storage.ListAsync("Gigs/Live/Set1")).Entries.Select(e => e.Name));
        // A trailing slash in the listed path is accepted, and entry paths come back without one.
        Assert.Equal(["Gigs/Live"], (await storage.ListAsync("Gigs/")).Entries.Select(e => e.Path));

        await storage.DeleteAsync((await storage.ListAsync("")).Entries.Single(e => e.Name == "Drafts"));
        await storage.CreateFolderAsync("Drafts");
        // The recreated Drafts must not show the 2025 folder that was deleted with the old one.
        Assert.Empty((await storage.ListAsync("Drafts")).Entries);
        // Writing into the missing Drafts/2025 creates that folder on disk.
        await storage.WriteAsync("Drafts/2025/third.ezproj", [1], new SongWriteMetadata());
        Assert.True(File.Exists(Path.Combine(host.Drive, "Drafts", "2025", "third.ezproj")));

        await storage.MoveAsync((await storage.ListAsync("Gigs")).Entries.Single(), "Archive/Live");
        // Moving Gigs/Live away leaves Gigs empty.
        Assert.Empty((await storage.ListAsync("Gigs/")).Entries);
        await storage.CreateFolderAsync("Gigs/Live/Set1");
        // The recreated Set1 must not show the Stems folder that moved away with Live.
        Assert.Empty((await storage.ListAsync("Gigs/Live/Set1")).Entries);
        await storage.WriteAsync("Gigs/Live/Set1/Stems/kick.ezproj", [1], new SongWriteMetadata());
        Assert.True(File.Exists(Path.Combine(host.Drive, "Gigs", "Live", "Set1", "Stems", "kick.ezproj")));
    }

    [Fact]
    public async Task Openverse_sends_its_token_to_its_own_api_only()
    {
        using var host = new StandInHost();
        host.Sound("rain/rain.wav", StandInHost.Wav());
        host.Settings["openverse/clientId"] = "id";
        // The client pair is set before registering, so the first connect already fetches a token.
        host.Settings["openverse/clientSecret"] = "secret";
        var source = (IWaveSource)host.Register("openverse");
        await host.Registry.ConnectEnabledAsync();

        var item = Assert.Single((await source.SearchAsync(new WaveQuery { Text = "rain", Take = 5 })).Items);
        Assert.NotNull(await source.GetAudioAsync(item));
        // The search goes to /v1/audio/ with the Bearer token.
        Assert.StartsWith("Bearer ", host.Requests.Single(r => r.Url.AbsolutePath == "/v1/audio/").Headers["Authorization"]);
        // The audio file itself is fetched from a different host, and that request must carry no
        // Authorization header.
        Assert.Null(host.Requests.Single(r => r.Url.Host == Selbevex.StandIn.OpenverseRoutes.FileHost).Headers["Authorization"]);
    }

    [Fact]
    public async Task Internet_archive_pages_and_caches_by_the_rows_it_asks_for()
    {
        using var host = new StandInHost();
        // The loop covers item-000 to item-100, 101 items in all; each file is one byte, since
        // only search is exercised.
        for (var i = 0; i <= 100; i++) host.Sound($"item-{i:000}/a.wav", [0]);
        var source = (IWaveSource)host.Register("internet-archive");

        // The search runs without ConnectEnabledAsync. Skip 100 puts item-100 first, and the later
        // Skip 2, Take 2 must give item-002 rather than any result kept from the first query.
        var second = await source.SearchAsync(new WaveQuery { Skip = 100, Take = 101 });
        Assert.Equal("item-100", second.Nodes[0].Id);
        Assert.Equal("item-002", (await source.SearchAsync(new WaveQuery { Skip = 2, Take = 2 })).Nodes[0].Id);
    }

    [Fact]
    public async Task A_refused_sign_in_reads_as_a_rejection()
    {
        using var host = new StandInHost();
        var freesound = host.Register("freesound");
        var session = await freesound.Authenticator.BeginSignInAsync();
        // A code the server never issued.
        session.PastedValue = "never-issued";
        var status = await freesound.Authenticator.PollAsync(session);
        Assert.False(status.IsPending);
        // Polling ends instead of staying pending, and its message must be one IsRejection
        // recognises.
        Assert.True(ServiceAuthException.IsRejection(status.Message), status.Message);

        var drive = host.Register("google-drive");
        // A write to Drive before any sign-in throws ServiceAuthException with a rejection
        // message.
        var write = await Assert.ThrowsAsync<ServiceAuthException>(() => ((ISongStorage)drive).WriteAsync("a.ezproj", [1], new SongWriteMetadata()));
        Assert.True(ServiceAuthException.IsRejection(write.Message), write.Message);
        // A refresh token the server never issued is stored straight in the secret store, so
        // connecting tries it and records the rejection in LastError.
        host.Environment.Secrets.Set(drive.Id, "refreshToken", "never-issued");
        await drive.ConnectAsync();
        Assert.True(ServiceAuthException.IsRejection(drive.LastError), drive.LastError);
    }
}
