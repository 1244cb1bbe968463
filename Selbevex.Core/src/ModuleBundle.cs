using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;

namespace Selbevex.Core;

/// <summary>
/// A module as a file. A bundle is how a module goes to the store or into the app: the
/// module graph, its sample bank, its panel art and its presets, in one zip a browser or a
/// file picker can carry.
/// </summary>
/// <remarks>
/// <para>The layout, inside the zip:</para>
/// <code>
/// manifest.json           format marker, version, formatVersion, ids, name, per-asset
///                         descriptors (hash, kind, name)
/// definition.json         the root ModuleDefinition followed by every module it embeds —
///                         sample bytes are NOT in here, only ids referencing them
/// layout.json             the panel (optional)
/// presets.json            presets targeting this module
/// assets/{sha256}         the module's SoundFont, embedded file and image bytes, content-addressed
/// art.png                 channel art when the module has one (optional)
/// </code>
/// <para>Everything is content-addressed, so a bundle carrying the same bytes twice stores
/// them once. Hashes are SHA-256, checked again when a bundle is read.</para>
/// </remarks>
public static class ModuleBundle
{
    public const string FormatMarker = "selbevex.module-src";
    /// <summary>
    /// OpenBundle accepts only this exact value, so changing it makes this build refuse bundles of
    /// every other version.
    /// </summary>
    public const int CurrentVersion = 1;
    public const string Extension = ".ezmodsrc";

    public const string ManifestEntry = "manifest.json";
    public const string DefinitionEntry = "definition.json";
    public const string LayoutEntry = "layout.json";
    public const string PresetsEntry = "presets.json";
    /// <summary>
    /// Asset entries are named "assets/" followed by the 64 lowercase hex characters of their
    /// SHA-256.
    /// </summary>
    public const string AssetsPrefix = "assets/";
    public const string ArtEntry = "art.png";

    /// <summary>What a module-source bundle holds.</summary>
    public const string KindPresetPack = "presetpack";
    public const string KindContentPack = "contentpack";

    /// <summary>
    /// The way out that a refusal about embedded content names: the path a person can take
    /// in the module editor.
    /// </summary>
    public const string EmbeddedContentHint =
        "Open the module in the module editor, add its files again, and publish from that copy.";

    /// <summary>
    /// The one component type the reserved embedded-content origin may name.
    /// </summary>
    /// <remarks>
    /// Embedded content rides the module it is embedded in, so a file attached to <i>this</i>
    /// module's copy must never be addressable from <i>another</i> module's instance.
    /// </remarks>
    public const string EmbeddedComponentTypeId = "content.embedded";

    /// <summary>
    /// A null manifest is not a preset pack, and the kind is compared ignoring case.
    /// </summary>
    public static bool IsPresetPack(ModuleBundleManifest manifest)
        => manifest != null
            && string.Equals(manifest.Kind, KindPresetPack, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Shared by writing and reading so property names round-trip; nulls are omitted on write.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Read the manifest of a bundle. For the package-detail screen, which learns what a
    /// module is made of without installing it. Returns null for anything that is not a
    /// recognisable manifest.
    /// </summary>
    public static ModuleBundleManifest ReadManifest(string json)
    {
        // Only JsonException is caught; a JSON null literal also comes back as null.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<ModuleBundleManifest>(json, ManifestJson);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The single writer of "this named module cannot leave as a bundle": an installed store
    /// module is <i>lent</i>, and exporting its graph re-releases somebody else's module.
    /// </summary>
    /// <remarks>
    /// Two questions are asked, because a graph can point at a store module two ways:
    /// <list type="bullet">
    ///   <item>The module itself, when it is an installed store module not opened by its author.</item>
    ///   <item>A module it embeds somewhere in its graph, unless that embed is the same
    ///   package as the whole.</item>
    /// </list>
    /// Returns null when exporting is allowed.
    /// </remarks>
    public static Failure ExportRefusal(
        ModuleDefinition definition,
        System.Collections.Generic.IReadOnlyList<ModuleDefinition> nested = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Both conditions are needed: a store module opened by its author may still be exported.
        if (definition.Origin is { PublishedAs: { } published } && !definition.Origin.OpenedByAuthor)
            return new Failure($"“{DisplayName(definition)}” is an installed store module{Attribution(published)}. "
                             + $"Only modules you built yourself can be exported; a store module is shared through the store.");

        // An embedded store module is only re-released if it is not the same package as
        // the whole.
        foreach (var inner in nested ?? System.Array.Empty<ModuleDefinition>())
        {
            // An embed with no published reference was built here and is always allowed.
            if (inner.Origin is not { PublishedAs: { } reference }) continue;
            // Same-package embeds are skipped, so the first foreign embed is the one reported.
            if (SamePackage(definition, inner)) continue;
            return new Failure($"“{DisplayName(definition)}” embeds the store module "
                             + $"“{DisplayName(inner)}”{Attribution(reference)}, whose graph cannot leave "
                             + $"the store. Publish it instead: the store carries embedded modules for you.");
        }
        return null;
    }

    /// <summary>Is <paramref name="inner"/> the same published module as <paramref name="root"/>?</summary>
    /// <remarks>
    /// Decided by identity rather than by display name — two publishers can ship modules that
    /// share a name. An inner module opened by its author is <i>that package</i> if it is the
    /// root module itself, or shares the root's product code.
    /// </remarks>
    private static bool SamePackage(ModuleDefinition root, ModuleDefinition inner)
    {
        // An inner module not opened by its author is never the same package, even when its ids
        // match.
        if (inner.Origin is not { OpenedByAuthor: true, PublishedAs: { } innerRef }) return false;
        // For an unpublished root, the inner module counts only when it was published as this very
        // module; the empty-guid guard keeps an unset id from matching an unset root id.
        if (root.Origin?.PublishedAs == null) return innerRef.ModuleId != Guid.Empty && innerRef.ModuleId == root.Id;
        // Product codes compare ignoring case, and a root with an empty product code matches
        // nothing.
        if (root.Origin is { OpenedByAuthor: true, PublishedAs: { ProductCode.Length: > 0 } rootRef })
            return string.Equals(rootRef.ProductCode, innerRef.ProductCode, StringComparison.OrdinalIgnoreCase);
        return false;
    }

    /// <summary>
    /// Whether a set of presets can leave as one pack, and for which module.
    /// </summary>
    /// <remarks>
    /// A preset names its module by its <i>id</i> (<see cref="Preset.TargetTypeId"/>), so every
    /// preset in a pack must target the same module id, and none may come from a pack the
    /// person installed rather than made. Returns null when the pack may be written.
    /// </remarks>
    public static Failure PresetPackRefusal(
        IReadOnlyList<Preset> presets,
        string targetTypeId,
        Func<string, bool> isOwnPackage = null)
    {
        if (presets == null || presets.Count == 0)
            return new Failure("Pick at least one preset: a pack with nothing in it is not a pack.");

        // An explicit target wins; a blank one falls back to the first preset's, so that preset
        // sets the rule for the rest.
        var target = (targetTypeId ?? "").Trim();
        if (target.Length == 0) target = (presets[0].TargetTypeId ?? "").Trim();
        if (target.Length == 0)
            return new Failure("These presets do not say which module they are for, so there is nothing to publish them against.");

        foreach (var preset in presets)
        {
            var filed = (preset.TargetTypeId ?? "").Trim();
            // The comparison is ordinal after trimming: " synth " matches "synth", but "Synth"
            // does not.
            if (!string.Equals(filed, target, StringComparison.Ordinal))
                return new Failure($"“{PresetName(preset)}” is for a different module. "
                                 + "Every preset in a pack has to be for the same one.");

            // The owner check: a preset that belongs to an installed package is only the
            // publisher's to give away when that package is their own. Without a way to ask
            // (isOwnPackage null), an owned preset is refused.
            var owner = PackageSeeds.Presets.OwnerOf(preset.Id);
            // A null owner means the preset came from no installed package and is the person's
            // own.
            if (owner != null && (isOwnPackage == null || !isOwnPackage(owner)))
                return new Failure($"“{PresetName(preset)}” came from a preset pack you installed. "
                                 + "Publishing somebody else's presets is not yours to do — "
                                 + "save your own edit of it first, and publish that.");
        }

        return null;
    }

    private static string PresetName(Preset preset)
        => string.IsNullOrWhiteSpace(preset.Name) ? "(unnamed)" : preset.Name;

    private static string Attribution(ModuleRef reference)
        => string.IsNullOrWhiteSpace(reference.AuthorName) ? "" : $" by {reference.AuthorName}";

    private static string DisplayName(ModuleDefinition definition)
        => string.IsNullOrWhiteSpace(definition.Name) ? "(unnamed)" : definition.Name;

    /// <summary>Write a bundle. Assets are content-addressed exactly once.</summary>
    /// <exception cref="InvalidOperationException">
    /// The module's origin makes it not yours to package — see <see cref="ExportRefusal"/>.
    /// </exception>
    public static byte[] Write(ModuleBundleContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(content.Definition);

        // The refusal is checked before the caller's manifest is touched, so a refused export
        // leaves content.Manifest as it was.
        var refusal = ExportRefusal(content.Definition, content.Nested);
        if (refusal != null) throw new InvalidOperationException(refusal.Reason);
        var manifest = content.Manifest;
        // Ordinal sorting fixes the order in which assets are written and hashed, whatever order
        // they were added in, and equal bytes collapse into one key.
        var assets = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        // The manifest is mutated in place, so its tables are rebuilt from the definitions on
        // every call rather than appended to.
        manifest.SoundFonts.Clear();
        manifest.EmbeddedContent.Clear();

        // The whole graph leaves with the envelope: the root and every module it embeds.
        var all = new List<ModuleDefinition> { content.Definition };
        all.AddRange(content.Nested);
        var definitions = new List<string>(all.Count);
        // Unpublished runs before StripFonts, so the stripped copy keeps only the remix reference,
        // never the store origin.
        foreach (var definition in all)
            definitions.Add(SongSerializer.SerializeDefinition(StripFonts(
                Unpublished(definition), manifest.SoundFonts, assets, manifest.EmbeddedContent,
                manifest.Credits)));
        // Each serialised definition must be one complete JSON value, because the array is joined
        // by hand.
        var definitionJson = System.Text.Encoding.UTF8.GetBytes("[" + string.Join(",", definitions) + "]");
        var layoutJson = content.Layout == null
            ? null : System.Text.Encoding.UTF8.GetBytes(SongSerializer.SerializeUiLayout(content.Layout));
        var presetsJson = System.Text.Encoding.UTF8.GetBytes("[" + string.Join(",",
            content.Presets.Select(SongSerializer.SerializePreset)) + "]");

        manifest.Images.Clear();
        foreach (var image in content.Images)
        {
            // An image with the same bytes as a font shares that asset entry.
            var sha = Sha256Hex(image.Bytes);
            assets[sha] = image.Bytes;
            manifest.Images.Add(new BundleImage(image.Id, image.Name ?? "", sha));
        }

        manifest.Format = FormatMarker;
        manifest.Version = CurrentVersion;
        manifest.FormatVersion = Song.CurrentFormatVersion;
        manifest.ModuleId = content.Definition.Id;
        manifest.Name = content.Definition.Name ?? "";
        // A definition knows how many voices it has; the header repeats it so the store
        // can label a bundle without opening it.
        manifest.MaxVoices = content.Definition.MaxVoices;

        // The category the manifest was given wins; only when none was set does the
        // definition's own tag fill it in.
        manifest.Category = ModuleCategories.Normalise(manifest.Category);
        if (manifest.Category.Length == 0)
            manifest.Category = ModuleCategories.Normalise(content.Definition.Category);
        // Content formats are normalised, limited to the reserved set, de-duplicated and
        // kept in the reserved set's order.
        manifest.ContentFormats = manifest.ContentFormats
            .Select(ContentFormats.Normalise)
            .Where(f => Array.IndexOf(ContentFormats.Reserved, f) >= 0)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(f => Array.IndexOf(ContentFormats.Reserved, f))
            .ToList();
        // This overwrites any kind the caller set, so a module bundle always reads as "effect" or
        // "generator", never as a preset pack.
        manifest.Kind = KindOf(content.Definition, content.Nested, manifest.MaxVoices);
        manifest.RemixOf = content.Definition.Origin?.RemixOf;
        manifest.Embeds = content.Nested
            .Select(d => new ModuleBundleEmbed { ModuleId = d.Id, Name = d.Name ?? "" })
            .ToList();
        // What the store's search asks about without opening a bundle: the top interface of
        // this module with every module it embeds included.
        manifest.InterfaceHash = InterfaceHash.Compute(content.Definition, content.Nested, manifest.MaxVoices);
        manifest.PresetCount = content.Presets.Count;
        manifest.LayoutIncluded = content.Layout != null;

        // Position-independent: everything in the archive except the manifest itself,
        // in a fixed order — so the same module packaged twice hashes the same.
        manifest.ContentHash = ContentHash(definitionJson, layoutJson, presetsJson, assets, content.Art);

        var manifestJson = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest, ManifestJson));

        // The zip must be disposed before ToArray, because the archive's central directory is only
        // written on dispose; leaveOpen keeps the stream readable after that.
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            Put(zip, ManifestEntry, manifestJson);
            Put(zip, DefinitionEntry, definitionJson);
            if (layoutJson != null) Put(zip, LayoutEntry, layoutJson);
            Put(zip, PresetsEntry, presetsJson);
            foreach (var (sha, bytes) in assets) Put(zip, AssetsPrefix + sha, bytes);
            // Empty art is left out, matching ContentHash.
            if (content.Art is { Length: > 0 }) Put(zip, ArtEntry, content.Art);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Write a bundle that carries <i>only</i> presets — no module at all.
    /// </summary>
    /// <remarks>
    /// A bundle is a module (<see cref="Write"/>) or a preset pack, told apart by
    /// <see cref="ModuleBundleManifest.Kind"/>. A preset pack's manifest says
    /// <see cref="KindPresetPack"/>, and its zip holds only the manifest, the presets and
    /// optional art.
    /// </remarks>
    public static byte[] WritePresetPack(
        PresetPackContent content,
        Func<string, bool> isOwnPackage = null)
    {
        ArgumentNullException.ThrowIfNull(content);

        var manifest = content.Manifest;
        // The manifest's target wins; the first preset's target is used only when it is blank.
        var target = (manifest.TargetTypeId ?? "").Trim();
        if (target.Length == 0 && content.Presets.Count > 0)
            target = (content.Presets[0].TargetTypeId ?? "").Trim();

        // Refused before the manifest is changed, as in Write.
        var refusal = PresetPackRefusal(content.Presets, target, isOwnPackage);
        if (refusal != null) throw new InvalidOperationException(refusal.Reason);

        var presetsJson = System.Text.Encoding.UTF8.GetBytes("[" + string.Join(",",
            content.Presets.Select(SongSerializer.SerializePreset)) + "]");

        // Which module the whole file is for, so the store can file it under that module
        // and the install can offer exactly these presets.
        manifest.Format = FormatMarker;
        manifest.Version = CurrentVersion;
        manifest.FormatVersion = Song.CurrentFormatVersion;
        // Kind is set here so that Read refuses this file as a module.
        manifest.Kind = KindPresetPack;
        manifest.TargetTypeId = target;
        manifest.PresetCount = content.Presets.Count;
        // There is no panel in a preset pack.
        manifest.LayoutIncluded = false;

        // Nothing rides along: a preset pack is presets.
        manifest.Images.Clear();
        manifest.SoundFonts.Clear();
        manifest.Embeds.Clear();

        // No definition, no layout and no assets: only presets and art go into the hash.
        manifest.ContentHash = ContentHash(
            Array.Empty<byte>(), null, presetsJson,
            new SortedDictionary<string, byte[]>(StringComparer.Ordinal), content.Art,
            definitionIncluded: false);

        var manifestJson = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest, ManifestJson));

        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            Put(zip, ManifestEntry, manifestJson);
            Put(zip, PresetsEntry, presetsJson);
            if (content.Art is { Length: > 0 }) Put(zip, ArtEntry, content.Art);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Read a preset pack. The sibling of <see cref="Read"/>: a pack has presets and no
    /// module, so reading it through <see cref="Read"/> would be refused as a preset pack.
    /// </summary>
    public static (PresetPackContent content, Failure failure) ReadPresetPack(byte[] bytes)
    {
        var (manifest, zip, error) = OpenBundle(bytes);
        if (error != null || manifest == null || zip == null)
            return (null, error ?? new Failure("That file is not an selbevex bundle."));
        // The using disposes the zip on every return below; OpenBundle disposes it itself on its
        // own failures.
        using var _ = zip;

        if (!IsPresetPack(manifest))
            return (null, new Failure($"“{(string.IsNullOrWhiteSpace(manifest.Name) ? "That bundle" : manifest.Name)}” "
                                     + "is a module, not a preset pack. Import it as a module instead."));

        var presetsBytes = Entry(zip, PresetsEntry);
        if (presetsBytes == null)
            return (null, new Failure("That preset pack has no presets in it."));

        var presets = new List<Preset>();
        try
        {
            // A root that is not an array throws from EnumerateArray and is turned into the same
            // failure.
            using var doc = JsonDocument.Parse(presetsBytes);
            foreach (var element in doc.RootElement.EnumerateArray())
                presets.Add(SongSerializer.DeserializePreset(element.GetRawText()));
        }
        catch (Exception ex)
        {
            return (null, new Failure($"That pack's presets are not readable ({ex.Message})."));
        }

        // An entry holding "[]" counts as no presets.
        if (presets.Count == 0)
            return (null, new Failure("That preset pack has no presets in it."));

        // Art is read while the zip is still open; disposal happens only after this expression is
        // evaluated.
        return (new PresetPackContent
        {
            Manifest = manifest,
            Presets = presets,
            Art = Entry(zip, ArtEntry),
        }, null);
    }

    /// <summary>
    /// Take the voice count a module declares in its bundle header, when the definition
    /// inside does not say anything.
    /// </summary>
    /// <remarks>
    /// The definition's own count wins whenever it is more than one; only then does the
    /// header fill it in. Reports whether it did.
    /// </remarks>
    public static bool TakeManifestVoices(ModuleDefinition definition, ModuleBundleManifest manifest)
    {
        // Example: definition 1 and manifest 4 gives 4 and true; definition 2 and manifest 4
        // leaves 2 and returns false.
        if (definition == null || manifest == null) return false;
        if (definition.MaxVoices > 1 || manifest.MaxVoices <= 1) return false;
        definition.MaxVoices = manifest.MaxVoices;
        return true;
    }

    /// <summary>
    /// Just the manifest — for learning what a stored module is made of before deciding whether
    /// to unpack it. Null rather than a throw on anything that is not a manifest, so a caller
    /// can treat "not a module" as "no answer".
    /// </summary>
    public static ModuleBundleManifest ParseManifest(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<ModuleBundleManifest>(json, ManifestJson); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Strip the origin a definition came down with, leaving it a plain module — or the
    /// remix reference it was opened as, which <i>is</i> information about the work rather
    /// than a way around the store.
    /// </summary>
    /// <remarks>
    /// A pure strip on a shallow copy: nothing is asked of the store, and a definition with
    /// no published origin comes back as it is.
    /// </remarks>
    public static ModuleDefinition Unpublished(ModuleDefinition definition)
    {
        // The same instance comes back when there is nothing to strip, so a caller must not treat
        // the result as a private copy.
        if (definition.Origin?.PublishedAs == null) return definition;
        var copy = definition.ShallowCopy();
        // The original's Origin object is not touched; the copy gets a new origin holding only
        // RemixOf, or none.
        copy.Origin = definition.Origin.RemixOf == null ? null : new ModuleOrigin { RemixOf = definition.Origin.RemixOf };
        return copy;
    }

    /// <summary>
    /// Swap every SoundFont's and embedded file's bytes out for a reference, gathering the
    /// bytes into the asset set. A definition in a bundle never contains audio data — it
    /// names it by hash.
    /// </summary>
    private static ModuleDefinition StripFonts(
        ModuleDefinition definition,
        List<ModuleBundleSoundFont> table,
        SortedDictionary<string, byte[]> assets,
        List<ModuleBundleEmbeddedFile> contentTable,
        List<WaveCredit> credits)
    {
        // With no bytes anywhere, the original instance is returned untouched.
        var fonts = definition.SoundFonts.Any(f => f.Data is { Length: > 0 });
        var embedded = definition.EmbeddedContent.Any(c => c.Data is { Length: > 0 });
        if (!fonts && !embedded) return definition;

        var copy = new List<SoundFontEntry>(definition.SoundFonts.Count);
        foreach (var font in definition.SoundFonts)
        {
            // Entries without bytes, such as built-in fonts, pass through as they are.
            if (font.Data is not { Length: > 0 })
            {
                copy.Add(font);
                continue;
            }
            // Two fonts with identical bytes share one asset, but each gets its own table row
            // keyed by definition and font id.
            var sha = Sha256Hex(font.Data);
            assets[sha] = font.Data;
            table.Add(new ModuleBundleSoundFont { DefinitionId = definition.Id, FontId = font.Id, Sha256 = sha });
            // A font's licence boards the bundle with its bytes, once per distinct font.
            if (!credits.Exists(c =>
                    string.Equals(c.RemoteId, sha, StringComparison.OrdinalIgnoreCase)))
                credits.Add(EmbeddedLicences.CreditFor(font, sha));
            // A new entry is built rather than clearing Data, so the caller's definition keeps its
            // bytes.
            copy.Add(new SoundFontEntry
            {
                Id = font.Id,
                Name = font.Name,
                Attribution = font.Attribution,
                BuiltInKey = font.BuiltInKey,
                Licence = font.Licence,
                Author = font.Author,
                SourceUrl = font.SourceUrl,
                Data = null,
            });
        }

        var strippedContent = new List<EmbeddedContentItem>(definition.EmbeddedContent.Count);
        foreach (var item in definition.EmbeddedContent)
        {
            if (item.Data is not { Length: > 0 })
            {
                strippedContent.Add(item);
                continue;
            }
            // Content-addressed like every other asset a bundle carries.
            var sha = Sha256Hex(item.Data);
            assets[sha] = item.Data;
            contentTable.Add(new ModuleBundleEmbeddedFile
            {
                DefinitionId = definition.Id, ItemId = item.Id,
                Name = item.Name, Format = item.Format, Sha256 = sha,
            });
            // A file crossing the boundary boards with its terms.
            credits.Add(EmbeddedLicences.CreditFor(item, sha));
            strippedContent.Add(new EmbeddedContentItem
            {
                Id = item.Id, Name = item.Name, Format = item.Format,
                Licence = item.Licence, Author = item.Author,
                Attribution = item.Attribution, SourceUrl = item.SourceUrl,
                Data = null,
            });
        }

        // Everything that makes the definition *this* module survives the strip: the id,
        // the graph, the voice count, the category and the channel-art id.
        return new ModuleDefinition
        {
            Id = definition.Id, Name = definition.Name,
            Components = definition.Components, Wires = definition.Wires,
            SubDevices = definition.SubDevices, CustomPorts = definition.CustomPorts,
            PatternEditor = definition.PatternEditor,
            MaxVoices = definition.MaxVoices, Category = definition.Category,
            Description = definition.Description,
            ChannelArtAssetId = definition.ChannelArtAssetId,
            SoundFonts = copy, EmbeddedContent = strippedContent, Origin = definition.Origin,
        };
    }

    /// <summary>
    /// Whether a closure's embedded content may leave as a bundle, and what a caller is
    /// shown when it may not — one sentence per problem, naming the file and the way to fix it.
    /// </summary>
    /// <remarks>
    /// A file with no data would play silence, and a file the bundle lists but does not carry
    /// is a dangling handle. Either is caught here, with a message that names the file.
    /// </remarks>
    public static System.Collections.Generic.List<string> CheckEmbeddedContent(
        System.Collections.Generic.IReadOnlyList<ModuleDefinition> closure,
        System.Collections.Generic.IReadOnlyList<ModuleBundleEmbeddedFile> listed,
        System.Func<string, bool> hasAsset)
    {
        ArgumentNullException.ThrowIfNull(closure);
        ArgumentNullException.ThrowIfNull(hasAsset);
        // A null list is treated as a bundle that lists nothing.
        listed ??= System.Array.Empty<ModuleBundleEmbeddedFile>();

        var problems = new System.Collections.Generic.List<string>();

        // Addressing is the other half of ownership: a node must not point into another
        // module's content.
        var ownership = CheckEmbeddedOwnership(closure);
        // Ownership reports only its first problem, with the way out appended.
        if (ownership != null) problems.Add(ownership.Reason + " " + EmbeddedContentHint);

        // Per file, against the manifest list itself: the listed sha is the one that travels.
        // `claimed` records every file carried under a valid address along the way.
        var claimed = new System.Collections.Generic.HashSet<(System.Guid, System.Guid)>();
        foreach (var file in listed)
        {
            var definition = closure.FirstOrDefault(d => d.Id == file.DefinitionId);
            var item = definition?.EmbeddedContent.Find(c => c.Id == file.ItemId);
            var label = string.IsNullOrWhiteSpace(file.Name) ? "a file" : $"“{file.Name}”";
            if (definition == null || item == null)
            {
                problems.Add($"The bundle lists {label} that none of its modules has.");
                continue;
            }
            // The address is trimmed and lower-cased before hasAsset sees it, so hasAsset is
            // always asked about lowercase hex.
            var sha = (file.Sha256 ?? "").Trim().ToLowerInvariant();
            if (sha.Length == 0 || !hasAsset(sha))
            {
                problems.Add($"“{definition.Name}” lists {label} but the bundle does not carry it, "
                           + $"so it would play silence. {EmbeddedContentHint}");
                continue;
            }
            claimed.Add((definition.Id, item.Id));
        }

        // Closure coverage: a file with no data of its own that the bundle does not list
        // either would play silence.
        foreach (var definition in closure)
        foreach (var item in definition.EmbeddedContent)
        {
            var data = item.Data;
            // A file that carries its own bytes is fine whether or not the bundle lists it.
            if (data is { Length: > 0 }) continue;
            if (claimed.Contains((definition.Id, item.Id))) continue;
            // A file listed but rejected in the loop above has already been reported; skipping it
            // here avoids a second message about the same file.
            if (listed.Any(f => f.DefinitionId == definition.Id && f.ItemId == item.Id)) continue;
            var label = string.IsNullOrWhiteSpace(item.Name) ? "a file" : $"“{item.Name}”";
            problems.Add($"“{definition.Name}” has {label} with no data, so it would play silence. "
                       + EmbeddedContentHint);
        }

        // An empty list means the embedded content may leave.
        return problems;
    }

    /// <summary>
    /// Whether every reserved content reference in the closure points at a file its own
    /// module carries.
    /// </summary>
    /// <returns>
    /// Null when the closure is sound, or the first reference that is not — the caller turns
    /// it into a message a person can act on, and the read path rejects the bundle with it
    /// rather than opening a module whose handle names nothing.
    /// </returns>
    public static Failure CheckEmbeddedOwnership(System.Collections.Generic.IReadOnlyList<ModuleDefinition> closure)
    {
        foreach (var definition in closure)
        foreach (var instance in definition.Components)
        {
            // Only embedded-content instances carry an ownership reference.
            if (!string.Equals(instance.ModuleTypeId, EmbeddedComponentTypeId, StringComparison.Ordinal)) continue;
            // An instance with no pack or item id is not yet bound to a file, so it has nothing to
            // check.
            var owner = instance.ContentPackId ?? Guid.Empty;
            var item = instance.ContentItemId ?? Guid.Empty;
            if (owner == Guid.Empty || item == Guid.Empty) continue;
            // The owner must be the definition that holds the instance, so an embedded instance
            // inside a nested module names that module's id, not the root's.
            if (owner != definition.Id)
                return new Failure($"“{definition.Name}” tries to use a file belonging to another " +
                                   $"module. An embedded file is part of the module that carries it.");
            if (!definition.EmbeddedContent.Any(c => c.Id == item))
                return new Failure($"“{definition.Name}” points at a file it does not carry.");
        }
        return null;
    }

    /// <summary>
    /// Anything whose surface is not an effect counts as a generator.
    /// </summary>
    private static string KindOf(ModuleDefinition definition, IReadOnlyList<ModuleDefinition> nested, int maxVoices)
        => InterfaceHash.Surface(definition, nested, maxVoices).Kind == ChainDeviceKind.Effect
            ? "effect" : "generator";

    /// <summary>
    /// The store's notion of "same bytes as last time", in one place. Sorted, and each entry
    /// framed by its name so different bundles do not hash the same stream.
    /// </summary>
    /// <remarks>
    /// <paramref name="definitionIncluded"/> is false for a preset pack, which has no
    /// definition entry at all.
    /// </remarks>
    private static string ContentHash(
        byte[] definition, byte[] layout, byte[] presets,
        SortedDictionary<string, byte[]> assets, byte[] art,
        bool definitionIncluded = true)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        void Add(string name, byte[] bytes)
        {
            sha.AppendData(System.Text.Encoding.UTF8.GetBytes(name));
            sha.AppendData(new byte[1]); // name terminator keeps "a.b"+"c" apart from "a"+"b.c"
            sha.AppendData(bytes);
        }
        // For a preset pack the definition entry is left out of the stream altogether rather than
        // hashed as an empty entry.
        if (definitionIncluded) Add(DefinitionEntry, definition);
        if (layout != null) Add(LayoutEntry, layout);
        Add(PresetsEntry, presets);
        // Assets arrive sorted by hash, which keeps this order stable between two writes of the
        // same module.
        foreach (var (sha256, bytes) in assets) Add(AssetsPrefix + sha256, bytes);
        // Empty art is skipped here exactly as Put skips it, so the hash always describes what the
        // zip holds.
        if (art is { Length: > 0 }) Add(ArtEntry, art);
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }

    private static void Put(ZipArchive zip, string name, byte[] bytes)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        // Fixed timestamps: a module has an author, not a date, and fixed times are
        // what makes the same module hash the same.
        entry.LastWriteTime = FixedEntryTime;
        using var stream = entry.Open();
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// 1 January 1980 is the earliest date a zip entry's DOS timestamp can hold.
    /// </summary>
    private static readonly DateTimeOffset FixedEntryTime = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Null is hashed as empty input; the result is always 64 lowercase hex characters.
    /// </summary>
    public static string Sha256Hex(byte[] bytes)
        => Convert.ToHexString(SHA256.HashData(bytes ?? Array.Empty<byte>())).ToLowerInvariant();

    /// <summary>Read a bundle held in memory (a download, a dropped file's bytes).</summary>
    public static (ModuleBundleContent content, Failure failure) Read(byte[] bytes)
    {
        var (manifest, zip, error) = OpenBundle(bytes);
        if (error != null || manifest == null || zip == null)
            return (null, error ?? new Failure("That file is not an selbevex module bundle."));

        using var _ = zip;
        if (IsPresetPack(manifest))
            return (null, new Failure($"“{(string.IsNullOrWhiteSpace(manifest.Name) ? "That bundle" : manifest.Name)}” "
                                     + "is a preset pack, not a module — it carries presets for a module you already have."));

        var definitionBytes = Entry(zip, DefinitionEntry);
        if (definitionBytes == null)
            return (null, new Failure("That bundle has no module in it."));

        List<ModuleDefinition> list;
        try { list = ReadDefinitions(definitionBytes); }
        catch (Exception ex) { return (null, new Failure($"That bundle's module is not readable ({ex.Message}).")); }
        if (list.Count == 0) return (null, new Failure("That bundle has no module in it."));
        // Element 0 is the root; the header must name it.
        if (list[0].Id != manifest.ModuleId)
            return (null, new Failure("That bundle's manifest and module disagree about which module it is."));

        // A multi-voice module stores its voice count in the header as well as in the
        // definition; the header's count is adopted whenever it says more than one.
        if (manifest.MaxVoices > 1) list[0].MaxVoices = manifest.MaxVoices;
        // A root module without a category takes the one its header carries.
        if (ModuleCategories.Normalise(list[0].Category).Length == 0)
            list[0].Category = ModuleCategories.Normalise(manifest.Category);

        // The bundle is somebody else's copy once it is opened here (see `Unpublished`).
        // Clear every member's publish origin rather than only the root's: a module with
        // nothing left to say gets no origin at all, while one that was remixed keeps what
        // makes it somebody else's work.
        foreach (var inner in list)
        {
            // These origins belong to freshly deserialised definitions, so clearing them in place
            // touches nothing outside this read.
            if (inner.Origin == null) continue;
            inner.Origin.PublishedAs = null;
            if (inner.Origin.RemixOf is null) inner.Origin = null;
        }

        // The first missing or mismatched asset fails the whole read; no partly filled module is
        // returned.
        foreach (var font in manifest.SoundFonts)
        {
            // A font is found by both definition id and font id, so equal font ids in two modules
            // stay apart.
            var entry = list.Find(d => d.Id == font.DefinitionId)?.SoundFonts.Find(f => f.Id == font.FontId);
            if (entry == null) return (null, new Failure("That bundle lists a SoundFont its module does not have."));
            var (data, failure) = Asset(zip, font.Sha256, $"SoundFont “{entry.Name}”");
            if (failure != null) return (null, failure);
            entry.Data = data;
        }

        // Embedded files ride back with the module exactly as SoundFonts do, and the
        // listed address is verified per file — a mismatch is corruption, not content.
        foreach (var item in manifest.EmbeddedContent)
        {
            var entry = list.Find(d => d.Id == item.DefinitionId)
                ?.EmbeddedContent.Find(c => c.Id == item.ItemId);
            if (entry == null) return (null, new Failure("That bundle lists a file its module does not have."));
            var (data, failure) = Asset(zip, item.Sha256, $"file “{entry.Name}”");
            if (failure != null) return (null, failure);
            entry.Data = data;
        }

        // Every path that opens a bundle learns about foreign content references from
        // `Read` rather than from a particular dialog's code.
        var ownershipFailure = CheckEmbeddedOwnership(list);
        if (ownershipFailure != null) return (null, ownershipFailure);

        ModuleUiLayout layout = null;
        var layoutBytes = Entry(zip, LayoutEntry);
        if (layoutBytes != null)
        {
            try { layout = SongSerializer.DeserializeUiLayout(System.Text.Encoding.UTF8.GetString(layoutBytes)); }
            catch (Exception ex) { return (null, new Failure($"That bundle's panel is not readable ({ex.Message}).")); }
        }

        var presets = new List<Preset>();
        var presetsBytes = Entry(zip, PresetsEntry);
        // A module bundle without a presets entry is not an error; it opens with no presets.
        if (presetsBytes != null)
        {
            try
            {
                using var doc = JsonDocument.Parse(presetsBytes);
                foreach (var element in doc.RootElement.EnumerateArray())
                    presets.Add(SongSerializer.DeserializePreset(element.GetRawText()));
            }
            catch (Exception ex) { return (null, new Failure($"That bundle's presets are not readable ({ex.Message}).")); }
        }

        var images = new List<PackageImage>();
        foreach (var image in manifest.Images)
        {
            var (data, failure) = Asset(zip, image.Sha256, $"image “{image.Name}”");
            if (failure != null) return (null, failure);
            images.Add(new PackageImage { Id = image.Id, Name = image.Name ?? "", Bytes = data });
        }

        // Nested is every definition after the root, in file order.
        var content = new ModuleBundleContent
        {
            Manifest = manifest,
            Definition = list[0],
            Nested = list.Skip(1).ToList(),
            Layout = layout,
            Presets = presets,
            Images = images,
            Art = Entry(zip, ArtEntry),
        };
        return (content, null);
    }

    private static (ModuleBundleManifest manifest, ZipArchive zip, Failure failure) OpenBundle(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
            return (null, null, new Failure("That file is empty."));

        ZipArchive zip;
        try
        {
            // The zip is handed back open; the caller owns its disposal.
            zip = new ZipArchive(new MemoryStream(bytes, false), ZipArchiveMode.Read);
        }
        catch (Exception)
        {
            return (null, null, new Failure("That file is not an selbevex module bundle (it is not a zip)."));
        }

        var manifestBytes = Entry(zip, ManifestEntry);
        if (manifestBytes == null)
        {
            zip.Dispose();
            return (null, null, new Failure("That file is not an selbevex module bundle (no manifest)."));
        }

        ModuleBundleManifest manifest;
        try { manifest = JsonSerializer.Deserialize<ModuleBundleManifest>(manifestBytes, ManifestJson); }
        catch (Exception e) { zip.Dispose(); return (null, null, new Failure($"That bundle's manifest is not readable ({e.Message}).")); }

        // The marker is compared ignoring case.
        if (manifest == null || !string.Equals(manifest.Format, FormatMarker, StringComparison.OrdinalIgnoreCase))
        {
            zip.Dispose();
            return (null, null, new Failure("That file is not an selbevex module bundle."));
        }
        // The format version is checked before the bundle version, so a newer app gets the
        // "update" message.
        if (manifest.FormatVersion > Song.CurrentFormatVersion)
        {
            zip.Dispose();
            return (null, null, new Failure(
                $"That was saved by a newer version of selbevex studio (format {manifest.FormatVersion}; this build reads up to {Song.CurrentFormatVersion}). "
                + "Update, and it will import."));
        }
        // Any other bundle version, older or newer, is refused.
        if (manifest.Version != CurrentVersion)
        {
            zip.Dispose();
            return (null, null, new Failure($"That bundle uses a layout this build does not understand (bundle version {manifest.Version}; this build reads version {CurrentVersion})."));
        }
        return (manifest, zip, null);
    }

    private static List<ModuleDefinition> ReadDefinitions(byte[] json)
    {
        var list = new List<ModuleDefinition>();
        using var doc = JsonDocument.Parse(json);
        // A single definition object rather than an array is refused here.
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("definition.json is not a list");
        foreach (var element in doc.RootElement.EnumerateArray())
            list.Add(SongSerializer.DeserializeDefinition(element.GetRawText()));
        return list;
    }

    private static (byte[] bytes, Failure failure) Asset(ZipArchive zip, string sha, string what)
    {
        if (string.IsNullOrWhiteSpace(sha))
            return (null, new Failure($"That bundle's {what} has no content address."));
        // The entry is looked up by the address exactly as listed; Write names entries in
        // lowercase hex.
        var bytes = Entry(zip, AssetsPrefix + sha);
        if (bytes == null)
            return (null, new Failure($"That bundle is missing its {what}."));
        // Hex case is ignored here, since Sha256Hex produces lowercase.
        if (!string.Equals(Sha256Hex(bytes), sha, StringComparison.OrdinalIgnoreCase))
            return (null, new Failure($"That bundle's {what} does not match its content address; the file is corrupt."));
        return (bytes, null);
    }

    private static byte[] Entry(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name);
        // A missing entry gives null rather than an exception; callers decide whether that is an
        // error.
        if (entry == null) return null;
        using var stream = entry.Open();
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>
    /// File name for a module (what a browser should save it as). The name is made safe rather
    /// than trusted.
    /// </summary>
    public static string FileNameFor(string moduleName)
    {
        var sb = new System.Text.StringBuilder();
        var trimmed = (moduleName ?? "").Trim();
        for (var i = 0; i < trimmed.Length; i++)
        {
            var c = trimmed[i];
            // Example: "Bass/Line.2" becomes "Bass-Line-2.ezmodsrc"; a blank name gives
            // "module.ezmodsrc".
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == ' ' ? c : '-');
        }
        var stem = sb.Length == 0 ? "module" : sb.ToString();
        return stem + Extension;
    }

    /// <param name="Reason">Something a person or the log can read.</param>
    public sealed record Failure(string Reason);
}
