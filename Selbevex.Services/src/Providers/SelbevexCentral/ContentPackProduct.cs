/*
 * Describes one content pack as a store listing, with its identity, author, licence, formats, item
 * totals, current version, price, art, rating and status, and derives a display label from the
 * price.
 */
namespace Selbevex.Services.Providers.SelbevexCentral;

public sealed class ContentPackProduct
{
	public Guid PackId { get; set; }

	public string Flc { get; set; } = "";

	public string Name { get; set; } = "";

	public string Description { get; set; } = "";

	public string AuthorName { get; set; } = "";

	public string Licence { get; set; } = "";

	public List<string> Formats { get; set; } = [];

	public int ItemCount { get; set; }

	public long ItemBytes { get; set; }

	public int CurrentVersion { get; set; }

	/// <summary>
	/// A zero or negative price makes PriceLabel read Free. Any other price prints with at most two
	/// decimals in the current culture, so 4.5 reads as Ʃ4.5 and 3 as Ʃ3.
	/// </summary>
	public decimal Price { get; set; }

	public string? Art { get; set; }

	public double RatingAverage { get; set; }

	public int RatingCount { get; set; }

	public string Status { get; set; } = "";

	// Free when the author set no price.
	public string PriceLabel => Price <= 0m ? "Free" : "Ʃ" + Price.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
}
