using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Selbevex.Audio;
using Selbevex.Audio.Gpu;
using Selbevex.Core;
using Selbevex.Services;
using Selbevex.Services.Providers.LegacySongs;
using Selbevex.Services.Providers.LocalFolder;
using Selbevex.Services.Providers.SelbevexCentral;

namespace Selbevex.Studio;

/// <summary>
/// The start's services host. Everything it keeps is in the data folder: <c>settings.json</c>, a
/// flat JSON object of text values (<c>"&lt;service id&gt;/&lt;key&gt;"</c> for a service's
/// settings, <c>"enabled/&lt;service id&gt;"</c> for its switch, <c>"proxyBase"</c>, <c>"gpuDsp"</c> for the GPU
/// DSP switch), and the
/// services' disk cache under <c>cache/</c>. The built-in services are on unless switched off;
/// a plug-in from <c>services/</c> beside the executable is off until switched on.
/// </summary>
public sealed class StudioServices
{
    /// <summary>Names another data folder, for tests and CI.</summary>
    public const string DataFolderVariable = "SELBEVEX_DATA";

    public const string SettingsFileName = "settings.json";

    private readonly string settingsPath;
    private readonly SortedDictionary<string, string> settings;
    private readonly HashSet<string> builtIn = new(StringComparer.OrdinalIgnoreCase);

    public ServiceEnvironment Environment { get; }
    public ServiceRegistry Registry { get; }

    /// <summary><c>%SELBEVEX_DATA%</c> when set, else <c>Selbevex</c> in the user's application data folder.</summary>
    public static string DataFolder() =>
        System.Environment.GetEnvironmentVariable(DataFolderVariable) is { Length: > 0 } folder
            ? folder
            : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Selbevex");

    /// <summary>Reads the settings; throws IOException or JsonException when they cannot be read.</summary>
    public StudioServices(string dataFolder)
    {
        settingsPath = Path.Combine(dataFolder, SettingsFileName);
        settings = new(StringComparer.Ordinal);
        if (File.Exists(settingsPath))
            foreach (var (key, value) in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllBytes(settingsPath)) ?? [])
                settings[key] = value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText();

        Environment = new ServiceEnvironment(
            new HttpClient(), new MemorySecretStore(),
            (id, key) => Read(id + "/" + key), (id, key, value) => Write(id + "/" + key, value),
            Path.Combine(dataFolder, "cache"), System.Environment.MachineName, RuntimeInformation.OSDescription,
            proxyBase: Read("proxyBase"), log: Console.Error.WriteLine);
        Registry = new ServiceRegistry(
            Environment,
            id => Read("enabled/" + id) is { Length: > 0 } on ? bool.TryParse(on, out var value) && value : builtIn.Contains(id),
            (id, on) => Write("enabled/" + id, on ? "true" : "false"));
        // The optional GPU DSP path: the Direct3D 11 provider, logged to stderr, used only when "gpuDsp" is "true".
        GpuDsp.Log = Console.Error.WriteLine;
        GpuDsp.Register(new D3DGpuDspProvider());
        GpuDsp.PreferenceEnabled = bool.TryParse(Read("gpuDsp"), out var gpu) && gpu;
    }

    /// <summary>
    /// Registers the built-in services and the plug-ins found in <paramref name="pluginFolder"/>,
    /// then connects the enabled ones.
    /// </summary>
    public async Task StartAsync(string pluginFolder)
    {
        var central = new SelbevexCentralService();
        IMuzeService[] builtIns = [new LocalFolderService(), new LegacySongImportService(), central, new SelbevexDiscordService(central)];
        foreach (var service in builtIns) builtIn.Add(service.Id);
        foreach (var service in builtIns.Concat(ServicePluginLoader.Discover([pluginFolder], Environment.Log)))
        {
            // As with loading, one bad service costs only itself.
            try { Registry.Register(service); }
            catch (Exception ex) { Environment.Log($"[services] {service.Id} would not register: {ex.Message}"); }
        }
        await Registry.ConnectEnabledAsync().ConfigureAwait(false);
    }

    /// <summary>Opens a song that is not an .ezproj through the enabled importer that recognises it.</summary>
    public Song Import(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var name = Path.GetFileName(path);
        var (_, importer) = Registry.ImporterFor(name, bytes);
        if (importer is null) throw new NotSupportedException("no importer for this kind of file (use .ezproj or a song an importer opens).");
        try
        {
            return importer.ImportAsync(new SongImportRequest { LocalPath = path, FileName = name, Bytes = bytes }).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is not (IOException or UnauthorizedAccessException))
        {
            // An importer's own failure, whatever its type, is a song that cannot be opened.
            throw new InvalidDataException(ex.Message, ex);
        }
    }

    private string Read(string key)
    {
        lock (settings) return settings.TryGetValue(key, out var value) ? value : "";
    }

    /// <summary>Writes the whole file on each change; an empty value removes the key.</summary>
    private void Write(string key, string value)
    {
        lock (settings)
        {
            if (string.IsNullOrEmpty(value)) settings.Remove(key); else settings[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
            AtomicFile.WriteAllBytes(settingsPath, JsonSerializer.SerializeToUtf8Bytes(settings, new JsonSerializerOptions { WriteIndented = true }), keepBackup: false);
        }
    }
}
