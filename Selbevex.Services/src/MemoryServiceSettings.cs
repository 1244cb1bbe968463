namespace Selbevex.Services;

/// <summary>
/// Settings held in memory only, for a host with nowhere to keep them. They read back as the
/// host's stored settings do: an empty value falls back, and only "true" or "1" is true.
/// </summary>
public sealed class MemoryServiceSettings : IServiceSettings
{
    private readonly Dictionary<string, string> values = new();

    public string Get(string key, string fallback = "") =>
        values.TryGetValue(key, out var stored) && !string.IsNullOrEmpty(stored) ? stored : fallback;

    public bool GetBool(string key, bool fallback = false)
    {
        var stored = Get(key, fallback ? "true" : "false");
        return string.Equals(stored, "true", StringComparison.OrdinalIgnoreCase) || stored == "1";
    }

    public int GetInt(string key, int fallback = 0) =>
        int.TryParse(Get(key), out var value) ? value : fallback;

    public void Set(string key, string value) => values[key] = value;
}
