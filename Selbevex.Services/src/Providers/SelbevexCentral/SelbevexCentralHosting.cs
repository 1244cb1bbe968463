namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>Where selbevex central lives.</summary>
public static class SelbevexCentralHosting
{
    /// <summary>
    /// Base addresses end in a slash so relative paths can be appended directly.
    /// </summary>
    public const string Api     = "https://api.sample-central.example/";
    public const string Cdn     = "https://cdn.sample-central.example/";
    public const string Website = "https://www.sample-central.example/";

    /// <summary>The store catalogue, for opening a product's own page.</summary>
    public const string PackStore = "https://www.sample-central.example/Store/cat/packs";

    /// <summary>Account creation.</summary>
    public const string SignUp = "https://www.sample-central.example/signup";

    /// <summary>A product's store page by its four-letter code (e.g. KICK).</summary>
    public static string ProductPage(string? fourLetterCode) =>
        string.IsNullOrWhiteSpace(fourLetterCode) ? PackStore
            : "https://www.sample-central.example/store/" + Uri.EscapeDataString(fourLetterCode.Trim());
}
