using System.Globalization;
using System.Text.Json;

namespace Selbevex.Core;

/// The plaintext header of a sealed package: the product, its versions, the
/// grant, the key wrap and the body. It can be read without any key; it is
/// not confidential.
public sealed class SealedHeader
{
    public SealedProduct Product { get; init; } = new();
    public IReadOnlyList<SealedVersion> Versions { get; init; } = Array.Empty<SealedVersion>();
    public SealedGrant Grant { get; init; } = new();
    public SealedWrap Wrap { get; init; } = new();
    /// <summary>
    /// Every part defaults to an empty object so a header built in code has no null members;
    /// FromJson still requires all five.
    /// </summary>
    public SealedBody Body { get; init; } = new();

    /// Grant names, in the header's own words.
    public const string GrantOwn = "own";
    public const string GrantAuthor = "author";
    public const string GrantListen = "listen";

    public const string WrapAlgorithm = "A256GCMKW";
    public const string BodyAlgorithm = "A256GCM";

    /// The highest version the package carries.
    public SealedVersion Latest => ModuleVersions.Latest(Versions) ?? Versions.MaxBy(v => v.N)!;

    /// The version with the given flc serial, or null.
    public SealedVersion? FindVersion(int n)
    {
        foreach (SealedVersion v in Versions) if (v.N == n) return v;
        return null;
    }

    /// The serial a pin on <paramref name="version"/> reaches under the
    /// policy, or null.
    public int? ResolveVersion(int version, ModulePinPolicy policy)
        => ModuleVersions.Resolve(Versions, version, policy);

    /// A reference to the given version of this package's product, under one
    /// policy. A version the package does not carry is refused.
    public ModuleRef ToRef(int version, ModulePinPolicy policy = ModulePinPolicy.LatestCompatible)
    {
        // Only a serial the header lists can be referenced, so the ref's Version always names a
        // version the package carries.
        SealedVersion v = FindVersion(version)
            ?? throw new SealedPackageException(
                $"The package for {Product.Flc} has no version {version}.");
        return new ModuleRef
        {
            ProductCode = Product.Flc,
            ProductId = Product.Id,
            ModuleId = Product.ModuleId,
            Version = v.N,
            PinPolicy = policy,
            Name = Product.Name,
            AuthorName = Product.Author.Name,
            Kind = Product.DeviceKind,
            Permissions = v.Permissions,
        };
    }

    /// Parses the plaintext header. Text that is not JSON, and a missing or
    /// mistyped field, throw <see cref="SealedPackageException"/>.
    public static SealedHeader FromJson(ReadOnlySpan<byte> json)
    {
        JsonDocument doc;
        // The span is copied because JsonDocument.Parse keeps the memory it reads; the copy lets
        // the document outlive the caller's buffer.
        try { doc = JsonDocument.Parse(json.ToArray()); }
        catch (JsonException ex) { throw new SealedPackageException("The header is not JSON: " + ex.Message, ex); }

        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new SealedPackageException("The header is not a JSON object.");
            try
            {
                return new SealedHeader
                {
                    Product = SealedProduct.Read(Require(root, "product")),
                    Versions = ReadVersions(Require(root, "versions")),
                    Grant = SealedGrant.Read(Require(root, "grant")),
                    Wrap = SealedWrap.Read(Require(root, "wrap")),
                    Body = SealedBody.Read(Require(root, "body")),
                };
            }
            catch (SealedPackageException) { throw; }
            catch (Exception ex) when (
                ex is InvalidOperationException or FormatException or KeyNotFoundException)
            {
                throw new SealedPackageException(
                    "The header is not the JSON this reader expects: " + ex.Message, ex);
            }
        }
    }

    private static IReadOnlyList<SealedVersion> ReadVersions(JsonElement array)
    {
        if (array.ValueKind != JsonValueKind.Array)
            throw new SealedPackageException("Header field versions is not an array.");
        // Duplicate serials are kept as given; FindVersion returns the first match.
        var result = new List<SealedVersion>();
        foreach (JsonElement element in array.EnumerateArray())
            result.Add(SealedVersion.Read(element));
        // An empty array is refused because Latest needs at least one version.
        if (result.Count == 0)
            throw new SealedPackageException("The package carries no versions.");
        return result;
    }

    // Shared field readers for the header's sub-objects.

    internal static JsonElement Require(JsonElement parent, string name)
    {
        // A parent that is not an object reads as a missing field rather than throwing from
        // TryGetProperty.
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out JsonElement value))
            throw new SealedPackageException($"Header field {name} is missing.");
        return value;
    }

    internal static string RequireString(JsonElement parent, string name)
    {
        JsonElement value = Require(parent, name);
        if (value.ValueKind != JsonValueKind.String)
            throw new SealedPackageException($"Header field {name} is not a string.");
        // GetString only returns null for a JSON null, which the kind check has already refused,
        // so the fallback never applies.
        return value.GetString() ?? "";
    }

    internal static string? OptionalString(JsonElement parent, string name)
        => parent.ValueKind == JsonValueKind.Object
           && parent.TryGetProperty(name, out JsonElement value)
           && value.ValueKind == JsonValueKind.String
               ? value.GetString() : null;

    internal static bool OptionalBool(JsonElement parent, string name, bool fallback)
        => parent.ValueKind == JsonValueKind.Object
           && parent.TryGetProperty(name, out JsonElement value)
           && value.ValueKind is JsonValueKind.True or JsonValueKind.False
               ? value.GetBoolean() : fallback;

    internal static int OptionalInt(JsonElement parent, string name, int fallback)
        => parent.ValueKind == JsonValueKind.Object
           && parent.TryGetProperty(name, out JsonElement value)
           && value.ValueKind == JsonValueKind.Number
           && value.TryGetInt32(out int result)
               ? result : fallback;

    internal static Guid RequireGuid(JsonElement parent, string name)
    {
        string text = RequireString(parent, name);
        if (!Guid.TryParse(text, out Guid value))
            throw new SealedPackageException($"Header field {name} is not a guid.");
        return value;
    }

    /// Timestamps are read in the invariant culture; one without an offset is
    /// taken as UTC.
    internal static DateTimeOffset RequireTimestamp(JsonElement parent, string name)
        => ParseTimestamp(RequireString(parent, name), name);

    /// <summary>
    /// A present but unparsable timestamp still throws; only an absent or non-string value gives
    /// null.
    /// </summary>
    internal static DateTimeOffset? OptionalTimestamp(JsonElement parent, string name)
        => OptionalString(parent, name) is { } text ? ParseTimestamp(text, name) : null;

    private static DateTimeOffset ParseTimestamp(string text, string name)
    {
        // AssumeUniversal reads "2020-01-01T00:00" as UTC and AdjustToUniversal turns any stated
        // offset into UTC, so values compare alike.
        if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out DateTimeOffset value))
            throw new SealedPackageException($"Header field {name} is not a timestamp.");
        return value;
    }
}

/// The product a package claims to be. <c>Flc</c> is the product code a
/// package opens by; the serial lives on each <see cref="SealedVersion"/>.
public sealed class SealedProduct
{
    public string Flc { get; init; } = "";

    /// The product's guid.
    public Guid Id { get; init; }

    /// The module's guid. A preset pack's header may spell it
    /// <c>user.{guid}</c>, whose guid is read here; <c>Guid.Empty</c> when a
    /// preset pack's spelling parses as neither. See
    /// <see cref="ModuleIdText"/>.
    public Guid ModuleId { get; init; }

    /// The header's spelling of the module id, verbatim.
    public string ModuleIdText { get; init; } = "";

    public string Name { get; init; } = "";

    /// The product's kind, such as "generator", "effect", "presetpack" or
    /// "contentpack".
    public string Kind { get; init; } = "";

    public SealedAuthor Author { get; init; } = new();

    public bool IsPresetPack => string.Equals(Kind, "presetpack", StringComparison.OrdinalIgnoreCase);

    /// True for a content pack.
    public bool IsContentPack => string.Equals(Kind, "contentpack", StringComparison.OrdinalIgnoreCase);

    /// The device TypeId a preset pack's presets belong to: the header's
    /// spelling of the module id. Empty for any other kind.
    public string TargetTypeId => IsPresetPack ? ModuleIdText : "";

    /// <summary>
    /// Every kind but effect, preset and content packs included, maps to Generator.
    /// </summary>
    public ChainDeviceKind DeviceKind => string.Equals(Kind, "effect", StringComparison.OrdinalIgnoreCase)
        ? ChainDeviceKind.Effect
        : ChainDeviceKind.Generator;

    internal static SealedProduct Read(JsonElement element)
    {
        string kind = SealedHeader.RequireString(element, "kind");
        string moduleIdText = SealedHeader.RequireString(element, "moduleId");
        bool presetPack = string.Equals(kind, "presetpack", StringComparison.OrdinalIgnoreCase);
        // A plain guid is accepted for every kind; only the fallback parsing is limited to preset
        // packs.
        if (!Guid.TryParse(moduleIdText, out Guid moduleId))
        {
            // Only a preset pack may spell the id otherwise: user.{guid}, or
            // anything else, which reads as the empty guid.
            if (!presetPack) throw new SealedPackageException(
                "Header field moduleId is not a guid.");
            // For example "user.{guid}" yields that guid, while "user.abc" or "foo" yields
            // Guid.Empty; the verbatim text is still kept in ModuleIdText.
            moduleId = moduleIdText.StartsWith("user.", StringComparison.Ordinal)
                       && Guid.TryParse(moduleIdText["user.".Length..], out Guid dressed)
                ? dressed : Guid.Empty;
        }

        return new SealedProduct
        {
            Flc = SealedHeader.RequireString(element, "flc"),
            Id = SealedHeader.RequireGuid(element, "id"),
            ModuleId = moduleId,
            ModuleIdText = moduleIdText,
            Name = SealedHeader.RequireString(element, "name"),
            Kind = kind,
            Author = SealedAuthor.Read(SealedHeader.Require(element, "author")),
        };
    }
}

public sealed class SealedAuthor
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";

    internal static SealedAuthor Read(JsonElement element) => new()
    {
        Id = SealedHeader.RequireString(element, "id"),
        Name = SealedHeader.RequireString(element, "name"),
    };
}

/// One serial of the flc: its interface, its permissions, what it changed,
/// and when it was created. Yanked serials stay readable.
public sealed class SealedVersion
{
    public int N { get; init; }

    public string InterfaceHash { get; init; } = "";
    public ModulePermissions Permissions { get; init; } = new();

    /// True when this serial is the previous one with additive changes only,
    /// so a pin on the previous serial may reach it.
    public bool CompatibleWithPrevious { get; init; }

    /// What changed, for the reader that asked. Nullable rather than empty.
    public string? Changelog { get; init; }

    public bool Yanked { get; init; }

    /// When this version was created.
    public DateTimeOffset Created { get; init; }

    internal static SealedVersion Read(JsonElement element)
    {
        JsonElement n = SealedHeader.Require(element, "n");
        // Serials start at 1 to match the bundle's versions/<n>/ folders; 0, negatives, fractions
        // and values past int range are refused.
        if (n.ValueKind != JsonValueKind.Number || !n.TryGetInt32(out int value) || value < 1)
            throw new SealedPackageException("A version's n is not a positive integer.");

        return new SealedVersion
        {
            N = value,
            InterfaceHash = SealedHeader.RequireString(element, "interfaceHash"),
            CompatibleWithPrevious = SealedHeader.OptionalBool(element, "compatibleWithPrevious", false),
            Changelog = SealedHeader.OptionalString(element, "changelog"),
            Permissions = element.TryGetProperty("permissions", out JsonElement p)
                ? SealedPermissions.Read(p)
                : new ModulePermissions(),
            Yanked = SealedHeader.OptionalBool(element, "yanked", false),
            Created = SealedHeader.RequireTimestamp(element, "created"),
        };
    }
}
