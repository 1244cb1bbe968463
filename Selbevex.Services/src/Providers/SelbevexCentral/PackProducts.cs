using System.Globalization;
using System.Text.Json;

namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>Central refused a module because the account holds no licence for it.</summary>
public sealed class ModulePurchaseRequiredException : Exception
{
    /// <summary>
    /// Private, so every instance comes from From.
    /// </summary>
    private ModulePurchaseRequiredException(string message, string flc, string? priceFlc, decimal price)
        : base(message)
    {
        Flc = flc;
        PriceFlc = priceFlc;
        Price = price;
    }

    public string Flc { get; }
    public string? PriceFlc { get; }
    public decimal Price { get; }

    /// <summary>
    /// Reads <c>priceFlc</c> and <c>price</c> from the JSON body carried in the failure's message,
    /// when there is one.
    /// </summary>
    internal static ModulePurchaseRequiredException From(string flc, HttpRequestException source)
    {
        string? priceFlc = null;
        decimal price = 0;
        string text = source.Message;
        // The JSON is taken from the first brace to the end of the message. When there is none, or
        // it doesn't parse, PriceFlc stays null and Price stays 0.
        int brace = text.IndexOf('{');
        if (brace >= 0)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(text[brace..]);
                if (document.RootElement.TryGetProperty("priceFlc", out JsonElement code))
                {
                    priceFlc = code.GetString();
                }

                // A price that is absent or not a number leaves Price at 0.
                if (document.RootElement.TryGetProperty("price", out JsonElement amount) &&
                    amount.TryGetDecimal(out decimal value))
                {
                    price = value;
                }
            }
            catch (JsonException)
            {
            }
        }

        return new ModulePurchaseRequiredException("You don't hold a licence for " + flc + ".", flc, priceFlc, price);
    }
}

public sealed class PresetPackProduct
{
    public string Flc { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string AuthorName { get; set; } = "";
    public int PresetCount { get; set; }
    public int CurrentVersion { get; set; }

    /// <summary>What it costs. Zero is a free pack, and the label says so.</summary>
    public decimal Price { get; set; }

    /// <summary>True once you own it.</summary>
    public bool Owned { get; set; }

    public string TargetTypeId { get; set; } = "";

    public string TargetName { get; set; } = "";

    /// <summary>The four letter code of the product the preset was made for.</summary>
    public string TargetProductFlc { get; set; } = "";

    public bool TargetStale { get; set; }
    public bool NeedsTarget { get; set; }
    public string? Art { get; set; }
    public string? DemoMp3Url { get; set; }
    public double RatingAverage { get; set; }
    public int RatingCount { get; set; }

    /// <summary>
    /// Zero and negative prices both read "Free". Otherwise there are at most two decimals in the
    /// current culture: 4.5 gives "Ʃ4.5", 4.567 gives "Ʃ4.57", 3 gives "Ʃ3", and a comma culture
    /// gives "Ʃ4,5".
    /// </summary>
    public string PriceLabel => Price <= 0 ? "Free" : "Ʃ" + Price.ToString("0.##", CultureInfo.CurrentCulture);
}

/// <summary>
/// <b>How a creator catalogue answers about a Flc.</b> Central gives the four letters three
/// spellings — <c>flc</c>, <c>productFlc</c> and <c>fourLetterCode</c> — and some routes
/// carry the catalogue item under a <c>pack</c> child rather than on the top level.
/// </summary>
public static class CreatorResponse
{
    /// <summary>
    /// The first <c>flc</c>/<c>productFlc</c>/<c>fourLetterCode</c> on the answer's top level,
    /// then on its <c>pack</c> child, or <c>null</c> when it carries none.
    /// </summary>
    public static string? CodeIn(JsonElement root)
    {
        // The top level first — that is every route whose pack is the whole answer.
        string? own = CodeOn(root);
        // An empty code on the top level counts as none and falls through to the pack child.
        if (!string.IsNullOrEmpty(own))
        {
            return own;
        }

        // A pack that is missing or not an object means no code at all.
        if (!root.TryGetProperty("pack", out JsonElement pack) ||
            pack.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return CodeOn(pack);
    }

    /// <summary>The first non-empty code among the element's own properties.</summary>
    private static string? CodeOn(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The first match in document order wins, with names matched case-insensitively.
        // Non-string values and empty strings are skipped, so {"flc":"","productFlc":"ABCD"} gives
        // "ABCD".
        foreach (JsonProperty child in element.EnumerateObject())
        {
            if (child.Value.ValueKind == JsonValueKind.String &&
                (string.Equals(child.Name, "flc", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(child.Name, "productFlc", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(child.Name, "fourLetterCode", StringComparison.OrdinalIgnoreCase)))
            {
                string code = child.Value.GetString() ?? "";
                if (code.Length > 0)
                {
                    return code;
                }
            }
        }

        return null;
    }
}
