/*
 * Describes one loop pack as a plain settable record: its Flc, product id, text, author, price,
 * status, Bpm, loop count, groups and two flags.
 */
namespace Selbevex.Services.Providers.SelbevexCentral;

public sealed class LoopPackProduct
{
	public string Flc { get; set; } = "";

	public Guid ProductId { get; set; }

	public string Name { get; set; } = "";

	public string Description { get; set; } = "";

	public string Author { get; set; } = "";

	public decimal Price { get; set; }

	public string Status { get; set; } = "";

	public int Bpm { get; set; }

	public int Loops { get; set; }

	public string Groups { get; set; } = "";

	public bool ServesLegacy { get; set; }

	public bool Validated { get; set; }
}
