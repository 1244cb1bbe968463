namespace Selbevex.Services;

/// <summary>
/// Owns every service the user can enable, and which ones they have enabled. Enabled and disabled
/// services live together in this one list — there is no separate "active" collection.
/// </summary>
public sealed class ServiceRegistry
{
    private readonly List<IMuzeService> services = [];
    /// <summary>
    /// Case-insensitive to match the Id comparisons in Register and Find, so SetEnabled("Drive")
    /// and SetEnabled("drive") toggle the same entry.
    /// </summary>
    private readonly HashSet<string> enabled = new(StringComparer.OrdinalIgnoreCase);
    private readonly IServiceHostEnvironment environment;
    private readonly Func<string, bool> loadEnabled;
    private readonly Action<string, bool> saveEnabled;

    public ServiceRegistry(
        IServiceHostEnvironment environment,
        Func<string, bool> loadEnabled,
        Action<string, bool> saveEnabled)
    {
        this.environment = environment;
        this.loadEnabled = loadEnabled;
        this.saveEnabled = saveEnabled;
    }

    /// <summary>Every registered service, enabled or not, in registration order.</summary>
    public IReadOnlyList<IMuzeService> All => services;

    public event Action? Changed;

    public void Register(IMuzeService service)
    {
        // Two services with the same Id would be the same mistake in a smaller way. But so would
        // two different Ids sharing a Name, which is harder to notice and just as ambiguous to a
        // user reading Preferences > Services.

        if (services.Any(s => string.Equals(s.Id, service.Id, StringComparison.OrdinalIgnoreCase)))
        {
            environment.Log($"[services] duplicate service id '{service.Id}' ignored");
            // The first registration wins: the duplicate is never initialised, subscribed or
            // added, and its saved enabled state is not read.
            return;
        }

        var sameName = services.FirstOrDefault(s =>
            string.Equals(s.Name, service.Name, StringComparison.OrdinalIgnoreCase));

        // A shared Name is only logged; the service is still registered.
        if (sameName is not null)
        {
            environment.Log(
                $"[services] '{service.Id}' and '{sameName.Id}' are both called " +
                $"'{service.Name}' — they will be indistinguishable in Preferences > Services");
        }

        // Initialize runs before the StateChanged handler is attached, so a state change raised
        // during initialisation is not forwarded as Changed. Register never connects; a service
        // loaded as enabled waits for ConnectEnabledAsync.
        Initialize(service);

        // Forwards state changes from every registered service, enabled or not.
        service.StateChanged += _ => Changed?.Invoke();
        services.Add(service);

        // Enabled state is owned here, not by the service.

        if (loadEnabled(service.Id)) enabled.Add(service.Id);
    }

    public IMuzeService? Find(string id) =>
        services.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));

    public bool IsEnabled(string id) => enabled.Contains(id);

    public void SetEnabled(string id, bool value)
    {
        var service = Find(id);
        // An unknown id saves nothing and raises no Changed.
        if (service is null) return;

        // Nothing to do when the state is not actually changing — avoids a spurious Changed and a
        // redundant connect attempt.

        if (!(value ? enabled.Add(id) : enabled.Remove(id)))
        {
            return;
        }

        // Persisted only on an actual change. Disabling makes no disconnect call; the service just
        // drops out of WithCapability.
        saveEnabled(service.Id, value);

        // Not awaited, so Changed below usually fires before the connect finishes.
        // SafeConnectAsync catches everything, so the discarded task never faults.
        if (value) _ = SafeConnectAsync(service);

        Changed?.Invoke();
    }

    /// <summary>
    /// The services currently answering for a capability. A service whose user has switched it off
    /// does not appear here — the rest of the application asks this, rather than keeping track of
    /// which services exist.
    /// </summary>
    public IEnumerable<IMuzeService> WithCapability(ServiceCapabilities capability) =>
        services.Where(s => IsEnabled(s.Id) && (s.Capabilities & capability) != 0);

    /// <summary>
    /// Every enabled service that holds songs, paired with its view of them.
    /// </summary>
    public IEnumerable<(IMuzeService Service, ISongStorage Storage)> SongStorages() =>
        WithCapability(ServiceCapabilities.SongStorage)
            .Select(s => (Service: s, Storage: s as ISongStorage))
            .Where(p => p.Storage is not null)
            .Select(p => (p.Service, p.Storage!));

    /// <summary>
    /// As with the other pair queries, a service that carries the capability flag but does not
    /// implement the interface is silently skipped.
    /// </summary>
    public IEnumerable<(IMuzeService Service, IWaveSource Source)> WaveSources() =>
        WithCapability(ServiceCapabilities.WaveSource)
            .Select(s => (Service: s, Source: s as IWaveSource))
            .Where(p => p.Source is not null)
            .Select(p => (p.Service, p.Source!));

    /// <summary>
    /// Ask every enabled drag-capable service whether the dragged text is one of its URLs, and return
    /// the raw handle it answers with — prefixed by the owning service's id so the drop point can
    /// route it back, because several enabled services can each claim URLs as their own. Null
    /// when nothing claims it.
    /// </summary>
    public string? ClaimDrag(string? text)
    {
        // Null or empty text is never offered to any service.
        if (string.IsNullOrEmpty(text)) return null;

        // Services are asked in registration order, and the first non-empty answer wins.
        foreach (var service in WithCapability(ServiceCapabilities.WaveSource))
        {
            if (service is not IWaveSourceDragSource drag) continue;

            var handle = drag.ClaimDrag(text);
            if (!string.IsNullOrEmpty(handle))
            {
                return service.Id + "\u0001" + handle;
            }
        }

        return null;
    }

    /// <summary>
    /// Split a handle produced by <see cref="ClaimDrag"/> back into the source that owns it and the
    /// service-specific remainder. The owner is null when the handle is unprefixed or its service is
    /// no longer registered — the caller should treat that as the drag having gone nowhere.
    /// </summary>
    public (IWaveSourceDragSource? Source, string Handle) ResolveDragHandle(string? claimed)
    {
        // A value of -1 means no separator and 0 means an empty id; both resolve to nothing.
        var at = claimed?.IndexOf('\u0001') ?? -1;

        if (claimed is null || at <= 0)
        {
            return (null, string.Empty);
        }

        // The lookup ignores enabled state. If the service does not implement
        // IWaveSourceDragSource, Source is null but the remainder is still returned.
        return (Find(claimed[..at]) as IWaveSourceDragSource, claimed[(at + 1)..]);
    }

    /// <summary>
    /// Every enabled service that can store a song pack.
    /// </summary>
    public IEnumerable<(IMuzeService Service, IPackStore Store)> PackStores() =>
        WithCapability(ServiceCapabilities.PackStore)
            .Select(s => (Service: s, Store: s as IPackStore))
            .Where(p => p.Store is not null)
            .Select(p => (p.Service, p.Store!));

    /// <summary>
    /// Every enabled service that can turn a non-production-standard file into a producible Song.
    /// </summary>
    public IEnumerable<(IMuzeService Service, ISongImporter Importer)> SongImporters() =>
        WithCapability(ServiceCapabilities.Import)
            .Select(s => (Service: s, Importer: s as ISongImporter))
            .Where(p => p.Importer is not null)
            .Select(p => (p.Service, p.Importer!));

    /// <summary>
    /// The enabled service, if any, that recognises this file — the host never names a format.
    /// </summary>
    public (IMuzeService? Service, ISongImporter? Importer) ImporterFor(string fileName, byte[] bytes)
    {
        // Every recogniser gets the same byte array in turn; the first to answer true wins.
        foreach (var (service, importer) in SongImporters())
        {
            if (importer.Recognises(fileName, bytes))
            {
                return (service, importer);
            }
        }

        return (null, null);
    }

    public IEnumerable<(IMuzeService Service, IPublishTarget Target)> PublishTargets() =>
        WithCapability(ServiceCapabilities.Publish)
            .Select(s => (Service: s, Target: s as IPublishTarget))
            .Where(p => p.Target is not null)
            .Select(p => (p.Service, p.Target!));

    // ---- Connecting --------------------------------------------------------

    /// <summary>
    /// Connect every enabled service, in the background.
    /// </summary>
    public async Task ConnectEnabledAsync(CancellationToken cancellationToken = default)
    {
        // Connects run concurrently. WhenAll cannot throw here because SafeConnectAsync catches,
        // and Changed is raised once after all have finished.
        await Task.WhenAll(services.Where(s => IsEnabled(s.Id)).Select(SafeConnectAsync))
            .ConfigureAwait(false);

        Changed?.Invoke();
    }

    /// <summary>
    /// Re-connect one service, e.g. after the user types its credentials. The service is
    /// re-initialised first, so the connection is rebuilt from its current settings.
    /// </summary>
    public async Task ReconnectAsync(string id, CancellationToken cancellationToken = default)
    {
        var service = Find(id);
        if (service is null) return;

        // Runs whether or not the service is enabled.
        Initialize(service);
        await SafeConnectAsync(service).ConfigureAwait(false);
        Changed?.Invoke();
    }

    /// <summary>
    /// Initialises the service, first handing the settings it declares as secrets to the secret
    /// store, which is where the service reads them.
    /// </summary>
    private void Initialize(IMuzeService service)
    {
        foreach (var setting in service.Settings.Where(s => s.Kind == ServiceSettingKind.Secret))
            if (environment.SettingsFor(service.Id).Get(setting.Key) is { Length: > 0 } secret)
                environment.Secrets.Set(service.Id, setting.Key, secret);
        service.Initialize(environment);
    }

    private async Task SafeConnectAsync(IMuzeService service)
    {
        try
        {
            await service.ConnectAsync().ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Only the message is logged. A failed connect leaves the enabled state untouched.
            environment.Log($"[services] {service.Id} connect threw: {e.Message}");
        }
    }
}
