using System.Text.Json;
using System.Text.Json.Serialization;
using Selbevex.Core;

namespace Selbevex.Services.Providers.SelbevexCentral;

public sealed class MineModule
{
	public string Flc { get; set; } = "";

	public string Id { get; set; } = "";

	public string ModuleId { get; set; } = "";

	public string Name { get; set; } = "";

	public string? Kind { get; set; }

	public string? Description { get; set; }

	public decimal Price { get; set; }

	public bool Free { get; set; }

	public int UsageTier { get; set; }

	public string Status { get; set; } = "";

	public ModuleAuthorInfo? Author { get; set; }

	public int CurrentVersion { get; set; }

	public int LatestCompatibleVersion { get; set; }

	public int Owners { get; set; }

	public int OpenReports { get; set; }

	public string? RemovedReason { get; set; }

	public List<ModuleVersionInfo> Versions { get; set; } = [];

	/// <summary>
	/// Permissions and Earnings start as fresh objects, so a response that omits them leaves
	/// defaults rather than null.
	/// </summary>
	public ModulePermissionsWire Permissions { get; set; } = new();

	public ModuleEarnings Earnings { get; set; } = new();

	public List<string> Art { get; set; } = [];

	// A URL for this module's preview MP3. Null when the module has no
	// uploaded preview.
	public string? DemoMp3Url { get; set; }

	public string? Path { get; set; }

	/// <summary>
	/// Any JSON field without a matching property is kept here rather than dropped. It is written
	/// back out when this object is serialized again.
	/// </summary>
	[JsonExtensionData]
	public Dictionary<string, JsonElement> Extra { get; set; } = new();
}

public sealed class ModuleEarnings
{
	public decimal Sales { get; set; }

	public decimal Royalties { get; set; }

	public decimal Total { get; set; }
}

/// <summary>
/// ec's verdict on a submitted version. A thrown ModuleStoreRefusedException
/// means the verdict was no — the record was never written.
/// </summary>
public sealed class VersionOutcome
{
	public int Version { get; set; }

	public bool CompatibleWithPrevious { get; set; }

	public List<string> Diff { get; set; } = [];

	public string InterfaceHash { get; set; } = "";

	public List<string> Warnings { get; set; } = [];

	/// <summary>true once ec has stored the version (dry runs leave this false).</summary>
	public bool Stored { get; set; }

	public MineModule? Module { get; set; }
}

public sealed class ModuleUpdateOutcome
{
	public List<string> Loosened { get; set; } = [];

	public List<string> Tightened { get; set; } = [];

	public MineModule? Module { get; set; }
}

/// <summary>what the public store knows of a product — its name, label,
/// licence, versions, rating — without anyone signed in.</summary>
/// <remarks>An element is keyed by the module it plugs into, not by itself:
/// a remix is its own module that plugged into another module's type, and
/// by its own key would stand alone and lose its parameter trees and
/// presets. Every place that reaches one goes through ForModule.</remarks>
public sealed class ModuleProductInfo
{
	public ModuleProductRow? Product { get; set; }

	public ModulePermissions? Permissions { get; set; }

	public ModuleAuthorRow? Author { get; set; }

	public ModuleLineageRow? Lineage { get; set; }

	public ModuleVersionSummary? Versions { get; set; }

	public ModuleRatingRow? Rating { get; set; }

	public ModulePackBlockRow? PresetPack { get; set; }

	/// <summary>
	/// Without a Product, Flc and Name read empty and Price reads 0, the same as a free product.
	/// Check Product before treating 0 as free.
	/// </summary>
	public string Flc => Product?.Flc ?? "";

	public string Name => Product?.Name ?? "";

	public decimal Price => Product?.Price ?? 0m;

	public string? LicenceFlc => Product?.LicenceFlc;

	/// <summary>
	/// The comparison ignores case. A missing ProductKind is not a content pack.
	/// </summary>
	public bool IsContentPack => string.Equals(Product?.ProductKind, "contentpack", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Only a non-blank RemixOf.Flc counts, so a lineage with just a Root is not a remix.
	/// </summary>
	public bool IsRemix => !string.IsNullOrWhiteSpace(Lineage?.RemixOf?.Flc);

	/// <summary>the element's own product that plugs into the module
	/// asked for, when the list holds one. The first product aimed at the
	/// module whose kind is an element or a remix answers.</summary>
	public static ModuleProductInfo? ForModule(IEnumerable<ModuleProductInfo>? catalogue, Guid moduleId)
	{
		// A null catalogue or an empty id gives null. Null entries and rows with a blank Flc are
		// skipped, and the first match in catalogue order wins.
		if (catalogue is null || moduleId == Guid.Empty)
		{
			return null;
		}

		foreach (var element in catalogue)
		{
			var row = element?.Product;
			// A row with no ModuleId never matches, since moduleId is non-empty by this point.
			if (row?.ModuleId == moduleId
				&& !string.IsNullOrWhiteSpace(row.Flc)
				&& Selbevex.Core.ModuleStoreBrowse.KindOf(row.Kind, row.ProductKind) is Selbevex.Core.ModuleStoreKind.Element or Selbevex.Core.ModuleStoreKind.Remix)
			{
				return element;
			}
		}

		return null;
	}
}

public sealed class ModuleProductRow
{
	public Guid Id { get; set; }

	public string Flc { get; set; } = "";

	public Guid? ModuleId { get; set; }

	public string? Kind { get; set; }

	public string? ProductKind { get; set; }

	public string Name { get; set; } = "";

	public string? Description { get; set; }

	public decimal Price { get; set; }

	public string? LicenceFlc { get; set; }

	public Guid? LicenceId { get; set; }

	public string? LicenceName { get; set; }

	public List<string>? ArtUrls { get; set; }

	public string? DemoMp3Url { get; set; }
}

public sealed class ModulePackBlockRow
{
	public string? TargetTypeId { get; set; }

	public string? TargetFlc { get; set; }

	public string? TargetInterfaceHash { get; set; }

	public int PresetCount { get; set; }
}

public sealed class ModuleAuthorRow
{
	public string? Id { get; set; }

	public string? Name { get; set; }
}

public sealed class ModuleLineageRefRow
{
	public string? Flc { get; set; }

	public string? Name { get; set; }

	public string? AuthorName { get; set; }

	public int? Version { get; set; }
}

public sealed class ModuleLineageRow
{
	public ModuleLineageRefRow? RemixOf { get; set; }

	public ModuleLineageRefRow? Root { get; set; }
}

public sealed class ModuleVersionSummary
{
	public int Current { get; set; }

	public int LatestCompatible { get; set; }

	public string? InterfaceHash { get; set; }

	public string? MinAppVersion { get; set; }

	public int FormatVersion { get; set; }

	public int Count { get; set; }
}

public sealed class ModuleRatingRow
{
	public double Average { get; set; }

	public int Count { get; set; }
}

/// <summary>one product from the library: what this account may
/// open, and under which grant — an author owns their own edits outright.</summary>
public sealed class ModuleEntitlement
{
	public string Flc { get; set; } = "";

	public string? ProductKind { get; set; }

	/// <summary>"purchase" (including a Free get) or "author".</summary>
	public string? Grant { get; set; }

	public string? Status { get; set; }

	public List<ModuleEntitlementVersion>? Versions { get; set; }

	public int LatestVersion { get; set; }

	public int LatestCompatibleVersion { get; set; }

	public bool Revoked { get; set; }

	public string? RevokedReason { get; set; }

	public DateTimeOffset? Expires { get; set; }

	public int KeyVersion { get; set; }

	/// <summary>
	/// Only "author", in any case, maps to Author. Null, empty or any other value counts as
	/// Purchase.
	/// </summary>
	public ModuleGrant GrantKind => string.Equals(Grant, "author", StringComparison.OrdinalIgnoreCase)
		? ModuleGrant.Author
		: ModuleGrant.Purchase;
}

public sealed class ModuleEntitlementVersion
{
	public int N { get; set; }

	public string? InterfaceHash { get; set; }

	public bool CompatibleWithPrevious { get; set; }

	public bool Yanked { get; set; }

	public ModulePermissions? Permissions { get; set; }

	public int FormatVersion { get; set; }

	public string? MinAppVersion { get; set; }

	public DateTimeOffset? Created { get; set; }
}

/// <summary>
/// Fields missing from the JSON take these defaults: the open permissions are true, every royalty
/// is 0, LicenceToHear and AttributionRequired are false, and UsageTier is 6. An omitted field
/// therefore allows rather than denies.
/// </summary>
public sealed class ModulePermissionsWire
{
	public bool LicenceToHear { get; set; }

	public bool GraphOpen { get; set; } = true;

	public bool PanelEditable { get; set; } = true;

	public bool RemixAllowed { get; set; } = true;

	public bool RemixSaleAllowed { get; set; } = true;

	public int RemixRoyaltyPercent { get; set; }

	public bool EmbedAllowed { get; set; } = true;

	public int EmbedRoyaltyPercent { get; set; }

	public bool AttributionRequired { get; set; }

	public int UsageTier { get; set; } = 6;

	// Packing presets for this module's type.
	public bool PresetPacksAllowed { get; set; } = true;

	public int PresetPackRoyaltyPercent { get; set; }

	/// <summary>
	/// Copies field by field. A permission added to both classes must be added here too, or
	/// ToRecord leaves it at the record's own default.
	/// </summary>
	public ModulePermissions ToRecord() => new()
	{
		LicenceToHear = LicenceToHear,
		GraphOpen = GraphOpen,
		PanelEditable = PanelEditable,
		RemixAllowed = RemixAllowed,
		RemixSaleAllowed = RemixSaleAllowed,
		RemixRoyaltyPercent = RemixRoyaltyPercent,
		EmbedAllowed = EmbedAllowed,
		EmbedRoyaltyPercent = EmbedRoyaltyPercent,
		AttributionRequired = AttributionRequired,
		UsageTier = UsageTier,
		PresetPacksAllowed = PresetPacksAllowed,
		PresetPackRoyaltyPercent = PresetPackRoyaltyPercent,
	};
}

public sealed class ModuleVersionInfo
{
	public int Version { get; set; }

	public string InterfaceHash { get; set; } = "";

	public bool CompatibleWithPrevious { get; set; }

	public List<string> Diff { get; set; } = [];

	public ModulePermissionsWire Permissions { get; set; } = new();

	public string? Changelog { get; set; }

	public int FormatVersion { get; set; }

	public long Bytes { get; set; }

	public bool Yanked { get; set; }

	public string? MinAppVersion { get; set; }
}

public sealed class ModuleAuthorInfo
{
	public string Id { get; set; } = "";

	public string Name { get; set; } = "";

	public string? Path { get; set; }
}

/// <summary>ec refused — see the message.</summary>
public sealed class ModuleStoreRefusedException : Exception
{
	public ModuleStoreRefusedException(int status, string message)
		: base(message)
	{
		Status = status;
	}

	public int Status { get; }
}
