/*
 * Holds one numbered version of a sealed bundle in parsed form: module definitions, an optional UI
 * layout, presets, image records, the raw manifest text and art bytes. Read builds an instance
 * from a version's raw files and wraps JSON, invalid-data and not-supported errors in a
 * SealedPackageException that names the version number. The manifest is parsed on first access to
 * Manifest and then reused. RestorePayloads uses it to attach asset bytes, looked up by hash, to
 * sound fonts and embedded items inside the definitions, changing those objects in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Selbevex.Core;

public sealed class SealedBundleVersion
{
    /// <summary>
    /// Backing cache for Manifest; a null parse result isn't kept, so parsing is tried again on the
    /// next access.
    /// </summary>
    private ModuleBundleManifest? manifest;

    private SealedBundleVersion(int n, IReadOnlyList<ModuleDefinition> definitions, ModuleUiLayout? layout, IReadOnlyList<Preset> presets, IReadOnlyList<BundleImage> images, string? manifestJson, byte[]? art)
    {
        N = n;
        Definitions = definitions;
        Layout = layout;
        Presets = presets;
        Images = images;
        ManifestJson = manifestJson;
        Art = art;
    }

    public int N { get; }

    public IReadOnlyList<ModuleDefinition> Definitions { get; }

    public ModuleUiLayout? Layout { get; }

    public IReadOnlyList<Preset> Presets { get; }

    public IReadOnlyList<BundleImage> Images { get; }

    public string? ManifestJson { get; }

    public byte[]? Art { get; }

    public ModuleBundleManifest? Manifest => manifest ??= ModuleBundle.ParseManifest(ManifestJson);

    // The definition with the given id, else the first one, else null.
    public ModuleDefinition? Primary(Guid moduleId)
    {
        // Linear search; if ids repeat, the first match wins.
        foreach (ModuleDefinition definition in Definitions)
        {
            if (definition.Id == moduleId)
            {
                return definition;
            }
        }
        if (Definitions.Count <= 0)
        {
            return null;
        }
        return Definitions[0];
    }

    // Fills in sound font and embedded content data the manifest names by hash, leaving
    // anything that already has its data alone.
    internal void RestorePayloads(IReadOnlyDictionary<string, byte[]>? assets)
    {
        ModuleBundleManifest? bundleManifest = Manifest;
        // Without a manifest or without any assets there is nothing to restore.
        if (bundleManifest == null || assets == null || assets.Count == 0)
        {
            return;
        }
        foreach (ModuleBundleSoundFont font in bundleManifest.SoundFonts)
        {
            // A missing definition or a missing font inside it leaves entry null, and the manifest
            // entry is skipped.
            SoundFontEntry? entry = FindDefinition(font.DefinitionId)?.SoundFonts.Find(f => f.Id == font.FontId);
            // A null hash becomes "", so the lookup key is never null.
            if (entry != null && entry.Data == null && assets.TryGetValue(font.Sha256 ?? "", out byte[]? data))
            {
                entry.Data = data;
            }
        }
        foreach (ModuleBundleEmbeddedFile file in bundleManifest.EmbeddedContent)
        {
            EmbeddedContentItem? item = FindDefinition(file.DefinitionId)?.EmbeddedContent.Find(c => c.Id == file.ItemId);
            if (item != null && item.Data == null && assets.TryGetValue(file.Sha256 ?? "", out byte[]? data))
            {
                item.Data = data;
            }
        }
    }

    internal static SealedBundleVersion Read(int n, SealedBundle.VersionFiles files, string? rootManifest)
    {
        try
        {
            // Only the three listed exception types are wrapped; any other exception passes up
            // unchanged.
            return Parse(n, files, rootManifest);
        }
        catch (Exception ex) when (ex is JsonException || ex is InvalidDataException || ex is NotSupportedException)
        {
            throw new SealedPackageException($"The bundle's version {n} is not JSON this app can read: {ex.Message}", ex);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static SealedBundleVersion Parse(int n, SealedBundle.VersionFiles files, string? rootManifest)
    {
        // A missing file gives an empty list or a null layout, not an error.
        List<ModuleDefinition> definitions = files.Definition != null ? SongSerializer.DeserializeDefinitionList(files.Definition) : new List<ModuleDefinition>();
        ModuleUiLayout? layout = files.Layout != null ? SongSerializer.DeserializeUiLayout(files.Layout) : null;
        List<Preset> presets = files.Presets != null ? SongSerializer.DeserializePresetList(files.Presets) : new List<Preset>();
        // Images come from the version's own manifest, or from the bundle's root manifest when the
        // version has none. ManifestJson keeps only the version's own manifest, so Manifest is
        // null in that case.
        List<BundleImage> images = BundleImage.ReadMap(files.Manifest ?? rootManifest);
        return new SealedBundleVersion(n, definitions, layout, presets, images, files.Manifest, files.Art);
    }

    /// <summary>
    /// Same search as Primary but without the fallback; null makes RestorePayloads skip the entry.
    /// </summary>
    private ModuleDefinition? FindDefinition(Guid id)
    {
        foreach (ModuleDefinition definition in Definitions)
        {
            if (definition.Id == id)
            {
                return definition;
            }
        }
        return null;
    }
}
