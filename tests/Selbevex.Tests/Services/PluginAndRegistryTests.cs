/*
 * Tests plugin discovery and the service registry. The first test builds a temporary plugin folder
 * and passes it to ServicePluginLoader.Discover along with a folder that does not exist, then
 * checks what was found and what was logged. The second registers real services plus a Probe test
 * double in a ServiceRegistry built over an in-memory settings dictionary. It then checks
 * enabling, connecting, listing services by role, drag routing and grouping. Settings keys take
 * the form "service-id/key", which is how the environment lambdas read and write them.
 */
using Selbevex.Services;
using Selbevex.Services.Providers.LegacySongs;
using Selbevex.Services.Providers.LocalFolder;
using Selbevex.Services.Storage;

namespace Selbevex.Tests.Services;

public class PluginAndRegistryTests
{
    [Fact]
    public void Discover_loads_a_plugins_services_and_skips_a_bad_file_and_an_assembly_already_loaded()
    {
        // The folder holds three files: a real plugin, a copy of the services assembly the test
        // run has already loaded, and a text file named like a DLL.
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Selbevex.Tests.Plugin.dll"), Path.Combine(folder, "Selbevex.Tests.Plugin.dll"));
        File.Copy(typeof(ServiceBase).Assembly.Location, Path.Combine(folder, "Selbevex.Services.dll"));
        File.WriteAllText(Path.Combine(folder, "broken.dll"), "not an assembly");
        var log = new List<string>();

        // The second folder path does not exist, so Discover has to get past it without throwing.
        var found = ServicePluginLoader.Discover([folder, Path.Combine(folder, "missing")], log.Add);

        // Only the test plugin's service comes back: the broken file fails to load, and the
        // services assembly brings in no services.
        Assert.Equal("test-plugin", Assert.Single(found).Id);
        Assert.Contains(log, line => line.StartsWith("[services] could not load plugin broken"));
        // The already-loaded assembly is skipped without any log line, unlike the broken file.
        Assert.DoesNotContain(log, line => line.Contains("Selbevex.Services"));
    }

    /// <summary>A service that claims drags of "probe:" text and says it stores songs and publishes.</summary>
    sealed class Probe : ServiceBase, IWaveSourceDragSource, ISongStorage, IPublishTarget
    {
        public override string Id => "probe";
        public override string Name => "Probe";
        public override string Description => "";
        public override string Website => "";
        public override ServiceCapabilities Capabilities => ServiceCapabilities.WaveSource | ServiceCapabilities.SongStorage | ServiceCapabilities.Publish;
        /// <summary>
        /// Declaring "token" as a secret lets the registry test check that its value ends up in the
        /// secret store.
        /// </summary>
        public override IReadOnlyList<ServiceSettingDescriptor> Settings => [new() { Key = "token", Kind = ServiceSettingKind.Secret }];
        /// <summary>
        /// Connects counts calls to ConnectAsync, which also flips State to Connected.
        /// </summary>
        public int Connects;
        public override Task ConnectAsync(CancellationToken cancellationToken = default) { Connects++; State = ServiceConnectionState.Connected; return Task.CompletedTask; }
        /// <summary>
        /// The prefix "probe:" is six characters, so "probe:kick" yields the handle "kick"; any
        /// other text yields null, meaning the drag is not claimed.
        /// </summary>
        public string ClaimDrag(string text) => text.StartsWith("probe:") ? text[6..] : null;
        public DraggedItem DescribeDrag(string handle) => null;
        public Task<string> ResolveDragAsync(string handle, CancellationToken cancellationToken = default) => null;
        public StorageCapabilities StorageCapabilities => StorageCapabilities.Read;
        public IReadOnlyList<string> ReadableExtensions => [];
        public bool ListsSongsOnly => true;
        public Task<StorageListing> ListAsync(string path, CancellationToken cancellationToken = default) => null;
        public Task<byte[]> ReadAsync(StorageEntry entry, CancellationToken cancellationToken = default) => null;
        public Task WriteAsync(string path, byte[] content, SongWriteMetadata metadata, CancellationToken cancellationToken = default) => null;
        public Task DeleteAsync(StorageEntry entry, CancellationToken cancellationToken = default) => null;
        public Task MoveAsync(StorageEntry entry, string newPath, CancellationToken cancellationToken = default) => null;
        public Task CreateFolderAsync(string path, CancellationToken cancellationToken = default) => null;
        public Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default) => null;
        public string PublishLabel => "";
        public bool NeedsRenderedAudio => false;
        public IReadOnlyList<AudioFormat> AudioFormats => [];
        public Task<PublishResult> PublishAsync(PublishRequest request, IProgress<int> progress = null, CancellationToken cancellationToken = default) => null;
    }

    [Fact]
    public async Task The_registry_registers_enables_connects_lists_by_job_routes_drags_and_groups()
    {
        var log = new List<string>();
        var settings = new Dictionary<string, string> { ["probe/token"] = "s3cret", ["local-folder/folders"] = Path.GetTempPath() };
        var secrets = new MemorySecretStore();
        var env = new ServiceEnvironment(new HttpClient(), secrets, (id, key) => settings.GetValueOrDefault(id + "/" + key), (id, key, value) => settings[id + "/" + key] = value,
            Directory.CreateTempSubdirectory().FullName, "machine", "os", networkAvailable: false, log: log.Add);
        var saved = new Dictionary<string, bool>();
        // The enabled predicate starts every service except probe as enabled, and the save
        // callback records each later toggle in saved.
        var registry = new ServiceRegistry(env, id => id != "probe", (id, on) => saved[id] = on);
        var (local, importer, probe) = (new LocalFolderService(), new LegacySongImportService(), new Probe());
        // The second Probe reuses the id "probe", so the registry rejects it and logs the
        // duplicate.
        foreach (var service in new IMuzeService[] { local, importer, probe, new Probe() }) registry.Register(service);

        Assert.Equal(3, registry.All.Count);
        Assert.Contains(log, line => line.Contains("duplicate service id 'probe'"));
        // After registration the secret setting's value is readable from the secret store.
        Assert.Equal("s3cret", secrets.Get("probe", "token"));
        // While probe is disabled its drag claim is ignored.
        Assert.Null(registry.ClaimDrag("probe:kick"));
        registry.SetEnabled("probe", true);
        Assert.True(saved["probe"]);
        await registry.ConnectEnabledAsync();
        // Every registered service reports Connected: the two enabled at start, plus probe once
        // enabled.
        Assert.All(registry.All, s => Assert.Equal(ServiceConnectionState.Connected, s.State));

        // Probe declares the WaveSource capability, yet only the local folder is expected as a
        // wave source.
        Assert.Same(local, registry.WaveSources().Single().Service);
        Assert.Same(probe, registry.SongStorages().Single().Service);
        Assert.Same(probe, registry.PublishTargets().Single().Service);
        Assert.Same(importer, registry.SongImporters().Single().Importer);
        // An upper-case extension still finds the legacy importer, while an .ezproj finds none.
        Assert.Same(importer, registry.ImporterFor("old.EEE", []).Importer);
        Assert.Null(registry.ImporterFor("song.ezproj", []).Importer);

        var claimed = registry.ClaimDrag("probe:kick");
        // A claimed drag is encoded as the service id, the U+0001 character, then the handle.
        Assert.Equal("probe\u0001kick", claimed);
        Assert.Equal(((IWaveSourceDragSource)probe, "kick"), registry.ResolveDragHandle(claimed));
        // A string without the separator resolves to no source and an empty handle.
        Assert.Equal((null, ""), registry.ResolveDragHandle("kick"));

        var visible = ServiceGroups.Visible(registry.All.Select(s => s.Capabilities));
        Assert.Equal([ServiceGroup.Accounts, ServiceGroup.Sounds, ServiceGroup.Import], visible);
        Assert.Equal(ServiceGroup.Sounds, ServiceGroups.Opening(visible, ServiceGroup.Sounds));
        // A requested group that is not visible opens Accounts instead; a visible one opens as
        // requested.
        Assert.Equal(ServiceGroup.Accounts, ServiceGroups.Opening(visible, ServiceGroup.Sharing));

        // Disabling probe removes it from the storage list and saves false for it.
        registry.SetEnabled("probe", false);
        Assert.Empty(registry.SongStorages());
        Assert.False(saved["probe"]);
    }
}
