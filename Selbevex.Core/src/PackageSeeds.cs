namespace Selbevex.Core;

/// <summary>
/// The contributions picked up from installed packages, grouped by the package that provided
/// each one: module definitions, layouts, presets and images.
///
/// <b>Changed.</b> <see cref="Clear"/> and <see cref="NotifyChanged"/> raise <see cref="Changed"/>
/// with the owner that changed.
/// </summary>
public static class PackageSeeds
{
    /// <summary>
    /// Raised by <see cref="Clear"/> and <see cref="NotifyChanged"/>. Synchronous, on whatever
    /// thread the call came in on; a subscriber that needs a UI thread marshals itself.
    /// </summary>
    public static event Action<string>? Changed;

    /// <summary>Drops everything registered under <paramref name="owner"/> from every layer, then raises <see cref="Changed"/>.</summary>
    public static void Clear(string owner)
    {
        // Every layer is emptied before Changed fires, so a subscriber that reads the layers from
        // its handler already sees the owner gone.
        Definitions.Remove(owner);
        Layouts.Remove(owner);
        Presets.Remove(owner);
        Images.Remove(owner);
        // Changed fires even when the owner had nothing registered.
        Changed?.Invoke(owner);
    }

    /// <summary>
    /// Raises <see cref="Changed"/> without touching any layer.
    /// </summary>
    public static void NotifyChanged(string owner)
    {
        Changed?.Invoke(owner);
    }

    /// <summary>
    /// A user-edited stored layout wins outright; otherwise the packaged one is used when there is one,
    /// falling back to the stored layout.
    /// </summary>
    public static ModuleUiLayout? PickLayout(ModuleUiLayout? stored, ModuleUiLayout? packaged)
        => stored is { UserEdited: true } || packaged is null ? stored : packaged;

    /// <summary>
    /// Merges a project's own presets with a package's: the package's order comes first, with the project's
    /// own copy taking the place of any preset it shares an id with; the project's remaining presets follow.
    /// </summary>
    public static List<Preset> MergePresets(IEnumerable<Preset> stored, IEnumerable<Preset> packaged)
    {
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(packaged);
        var storedById = new Dictionary<Guid, Preset>();
        var ordered = new List<Preset>();
        // When the stored list repeats an id, the last copy wins in the lookup. Every copy stays
        // in the ordered list, but the seen set lets only the first of them through.
        foreach (var preset in stored) { storedById[preset.Id] = preset; ordered.Add(preset); }
        var merged = new List<Preset>();
        var seen = new HashSet<Guid>();
        foreach (var preset in packaged)
        {
            // Only the first occurrence of an id in the package list counts; a later duplicate is
            // skipped so the merged list never holds two presets with one id.
            if (!seen.Add(preset.Id)) continue;
            // The project's own copy replaces the package's at the package's position, so a
            // package can reorder presets without overwriting the user's edits to them.
            merged.Add(storedById.TryGetValue(preset.Id, out var own) ? own : preset);
        }
        // Walking the stored presets in their original order keeps the project-only presets in the
        // order the project had them. Because the seen set already holds every package id, shared
        // presets are not appended a second time.
        foreach (var preset in ordered)
        {
            if (seen.Add(preset.Id)) merged.Add(preset);
        }
        return merged;
    }

    /// <summary>
    /// Every definition a package declared, keyed by id.
    /// </summary>
    public static readonly PackageSeedLayer<ModuleDefinition> Definitions = new(d => d.Id.ToString("N"), d => d.Id);

    /// <summary>
    /// Layouts a package contributed, keyed by the type they target and referenced by their own id.
    /// </summary>
    public static readonly PackageSeedLayer<ModuleUiLayout> Layouts = new(l => l.TargetTypeId, l => l.Id);

    /// <summary>Presets a package contributed — keyed by their own Id, grouped by the type they wrap.</summary>
    public static readonly PackageSeedLayer<Preset> Presets = new(p => p.Id.ToString("N"), p => p.Id, p => p.TargetTypeId);

    /// <summary>Images a package contributed, keyed by id.</summary>
    public static readonly PackageSeedLayer<PackageImage> Images = new(i => i.Id.ToString("N"), i => i.Id);
}

/// <summary>
/// One kind of thing a package can carry, with each item registered under the owner that
/// offered it and keyed individually so the same key added twice replaces rather than duplicates.
/// </summary>
public sealed class PackageSeedLayer<T> where T : class
{
    readonly Func<T, string> keyOf;
    readonly Func<T, Guid> idOf;
    readonly Func<T, string>? groupOf;
    /// <summary>
    /// Keys compare ordinally, yet Remove matches owners ignoring case, so two owners that differ
    /// only in case are removed together.
    /// </summary>
    readonly Dictionary<string, (string Owner, T Item)> items = new(StringComparer.Ordinal);
    readonly object gate = new();

    /// <param name="keyOf">Identity within this layer — what a repeat <b>replaces</b>.</param>
    /// <param name="idOf">The id an item is looked up by in <see cref="FindById"/>.</param>
    /// <param name="groupOf">Optional grouping for <see cref="ForGroup"/>.</param>
    public PackageSeedLayer(Func<T, string> keyOf, Func<T, Guid> idOf, Func<T, string>? groupOf = null)
    {
        this.keyOf = keyOf;
        this.idOf = idOf;
        this.groupOf = groupOf;
    }

    /// <summary>How many items are registered.</summary>
    public int Count { get { lock (gate) return items.Count; } }

    /// <summary>Every registered item, in no particular order.</summary>
    public IReadOnlyList<T> All
    {
        get
        {
            lock (gate)
            {
                var list = new List<T>(items.Count);
                foreach (var (_, item) in items.Values) list.Add(item);
                return list;
            }
        }
    }

    /// <summary>Adds <paramref name="item"/> under <paramref name="owner"/>, keyed by <c>keyOf</c> — a second
    /// add with the same key replaces the first rather than duplicating.</summary>
    public void Add(string owner, T item)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(item);
        var key = keyOf(item);
        // The item replaces any earlier one with the same key, whoever owned it. The new owner
        // takes over that key, so removing the earlier owner leaves this item in place.
        lock (gate) items[key] = (owner, item);
    }

    /// <summary>Looks up one item by its key — null when nothing has it.</summary>
    public T? Find(string? key)
    {
        if (key is null) return null;
        lock (gate) return items.TryGetValue(key, out var e) ? e.Item : null;
    }

    /// <summary>Looks up one item by its id — null when nothing has it.</summary>
    public T? FindById(Guid id)
    {
        // This is a linear scan, because items are stored by key and not by id. When two keys
        // share an id, which item is returned depends on dictionary order.
        lock (gate)
            foreach (var (_, item) in items.Values)
                if (idOf(item) == id) return item;
        return null;
    }

    /// <summary>Every item whose group is <paramref name="group"/>. Empty when none match or when the layer
    /// has no grouping.</summary>
    public List<T> ForGroup(string group)
    {
        var result = new List<T>();
        // A layer built without groupOf has no groups, so it always returns an empty list.
        if (groupOf is null) return result;
        lock (gate)
            foreach (var (_, item) in items.Values)
                if (string.Equals(groupOf(item), group, StringComparison.Ordinal))
                    result.Add(item);
        return result;
    }

    /// <summary>True when an item with this id is registered.</summary>
    public bool Owns(Guid id) => FindById(id) is not null;

    /// <summary>The owner the item with this id was registered by, or null when nothing offers it.</summary>
    public string? OwnerOf(Guid id)
    {
        lock (gate)
        {
            // This gives the owner of the first matching entry, in dictionary order, and fits the
            // same caveat as FindById.
            foreach (var (owner, item) in items.Values)
                if (idOf(item) == id) return owner;
            return null;
        }
    }

    /// <summary>Drops every item registered under a given owner — matched ignoring case.</summary>
    public void Remove(string owner)
    {
        lock (gate)
        {
            // Keys are gathered first and removed afterwards, because a Dictionary cannot be
            // modified while it is being enumerated.
            var keysToRemove = new List<string>();
            foreach (var (key, (entryOwner, _)) in items)
                if (string.Equals(entryOwner, owner, StringComparison.OrdinalIgnoreCase)) keysToRemove.Add(key);
            foreach (var key in keysToRemove) items.Remove(key);
        }
    }

    /// <summary>Drops every item every owner has registered.</summary>
    public void Clear()
    {
        lock (gate) items.Clear();
    }
}

/// <summary>
/// A channel's binding to a pack: which pack and loop group it draws from, the channel to copy
/// loops from, whether it is locked, and the pack versions last synced and dismissed.
/// </summary>
public sealed class PackBinding
{
    /// <summary>The id of the pack this instance draws its loops from.</summary>
    public Guid PackId { get; set; }

    /// <summary>The pack's loop group name.</summary>
    public string Group { get; set; } = "";

    /// <summary>The pattern channel to copy loops from on a sync; <see cref="Guid.Empty"/> when there is none.</summary>
    public Guid SourceChannelId { get; set; }

    /// <summary>
    /// True while the binding is locked to its pack.
    /// </summary>
    public bool Locked { get; set; }

    /// <summary>
    /// The pack version this instance last synced to.
    /// </summary>
    public int PackVersion { get; set; }

    /// <summary>The pack version whose update prompt the user last dismissed for this instance.</summary>
    public int DismissedVersion { get; set; }

    /// <summary>
    /// This is a field-by-field copy. A new property on the binding has to be added here as well,
    /// or copies will silently drop it.
    /// </summary>
    public PackBinding Copy() => new()
    {
        PackId = PackId,
        Group = Group,
        SourceChannelId = SourceChannelId,
        Locked = Locked,
        PackVersion = PackVersion,
        DismissedVersion = DismissedVersion,
    };
}
