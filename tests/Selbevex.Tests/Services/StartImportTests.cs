/*
 * Runs the studio's real start-up path end to end. The command-line entry converts a legacy song
 * file to an .ezproj, StudioServices loads and saves its JSON settings file, and the disk cache is
 * checked for eviction. Every start shares the data folder that TestDataFolder sets through an
 * environment variable.
 */
using Newtonsoft.Json;
using Selbevex.Core;
using Selbevex.Legacy;
using Selbevex.Legacy.Model;
using Selbevex.Studio;

namespace Selbevex.Tests.Services;

/// <summary>
/// xUnit does not run tests in the same named collection in parallel, which keeps these runs of
/// Program.Main and their Console redirection from overlapping.
/// </summary>
[Collection(nameof(Program))]
public class StartImportTests
{
    [Fact]
    public void The_start_imports_a_legacy_song_into_an_ezproj_and_refuses_a_file_no_importer_claims()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var legacy = new LegacySongData
        {
            Name = "Old", Author = "Me", BPM = 128, SongLength = 8,
            Channels = [new LegacyChannel { IsMaster = true, Name = "Master", ChannelFormat = "master" }, new LegacyChannel { Position = 1, Name = "Bass", ChannelFormat = "x/he_bass" }],
        };
        var eez = Path.Combine(dir, "song.eez");
        // The legacy file is the song's JSON, passed through Funzip.Zip and written as text.
        File.WriteAllText(eez, Funzip.Zip(JsonConvert.SerializeObject(legacy)));

        var output = Path.Combine(dir, "out.ezproj");
        // Program.Main takes the input and output paths and returns 0 on success.
        Assert.Equal(0, Program.Main([eez, output]));
        var song = SongSerializer.Deserialize(File.ReadAllBytes(output));
        Assert.Equal(("Old", 128, "Master,Bass"), (song.Name, song.Bpm, string.Join(",", song.Channels.Select(c => c.Name))));
        // A run also leaves the settings file in the shared data folder.
        Assert.True(File.Exists(Path.Combine(StudioServices.DataFolder(), StudioServices.SettingsFileName)));

        var other = Path.Combine(dir, "song.xyz");
        File.WriteAllText(other, "{}");
        var error = new StringWriter();
        var was = Console.Error;
        // Console.Error is swapped for a buffer and restored in finally, so a failed assertion
        // cannot leave later tests writing into it.
        Console.SetError(error);
        try { Assert.Equal(1, Program.Main([other, output])); }
        finally { Console.SetError(was); }
        Assert.Contains("Cannot open " + other + ": no importer", error.ToString());
    }

    [Fact]
    public async Task The_starts_settings_file_switches_services_sets_the_proxy_and_takes_their_writes()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var file = Path.Combine(data, StudioServices.SettingsFileName);
        // The file disables legacy-songs, sets a proxy base and names the data folder for the
        // local folder service.
        File.WriteAllText(file, $$"""{"enabled/legacy-songs": false, "proxyBase": "http://127.0.0.1:9/p/", "local-folder/folders": {{System.Text.Json.JsonSerializer.Serialize(data)}}}""");
        var services = new StudioServices(data);
        await services.StartAsync(Path.Combine(data, "services"));

        // ResolveUrl appends the parts to the proxy base, for example "x" and "y" give
        // ".../p/x/y".
        Assert.Equal("http://127.0.0.1:9/p/x/y", services.Environment.ResolveUrl("x", "y"));
        Assert.Equal(["local-folder", "selbevex-central", "selbevex-discord"], services.Registry.All.Where(s => services.Registry.IsEnabled(s.Id)).Select(s => s.Id));
        Assert.Null(services.Registry.ImporterFor("song.eez", []).Importer);
        services.Registry.SetEnabled("legacy-songs", true);
        Assert.NotNull(services.Registry.ImporterFor("song.eez", []).Importer);
        // The upper-case id still switches off local-folder, so id lookup ignores case.
        services.Registry.SetEnabled("LOCAL-FOLDER", false);
        var saved = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
        // Each toggle rewrites the file with string values; the local folder service has also
        // stored its own seeded flag there.
        Assert.Equal(("true", "false", "true", data), (saved["enabled/legacy-songs"], saved["enabled/local-folder"], saved["local-folder/seeded"], saved["local-folder/folders"]));

        File.WriteAllText(file, "{");
        // A malformed settings file makes the constructor throw instead of starting with defaults.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => new StudioServices(data));
    }

    [Fact]
    public void The_starts_disk_cache_evicts_as_many_blobs_as_it_takes_to_meet_its_budget()
    {
        var cache = (Selbevex.Services.DiskServiceCache)new StudioServices(Directory.CreateTempSubdirectory().FullName).Environment.CacheFor("x");
        cache.BudgetBytes = 10000;
        // The sleeps keep the four writes apart in time.
        foreach (var (key, size) in new[] { ("a", 3000), ("b", 3000), ("c", 3000), ("d", 9000) }) { cache.PutBlob(key, new byte[size]); Thread.Sleep(20); }
        // Writing d brings the total to 18000 bytes. Dropping a leaves 15000 and dropping b leaves
        // 12000, both over the 10000 budget, so a, b and c all go and only d's 9000 remain.
        Assert.Equal((true, 9000L), (cache.HasBlob("d"), cache.BlobBytes));
    }
}
