using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio
{
    /// <summary>One entry in the picker: how to build the module (its definition + UI + device) and
    /// its preset list.</summary>
    public sealed class CatalogEntry
    {
        /// <summary>The picker group this entry belongs under, e.g. "Delay", "Dynamics" or
        /// "Drums".</summary>
        public string Category { get; init; } = "";
        /// <summary>Display name in the picker.</summary>
        public required string Name { get; init; }
        public required Func<ModuleDefinition> BuildDefinition { get; init; }
        public required Func<ChainDevice> BuildDevice { get; init; }
        /// <summary>Null when the module ships no presets of its own.</summary>
        public Func<List<Preset>>? BuildPresets { get; init; }
        public Func<ModuleUiLayout> BuildUi { get; init; }
        /// <summary>True for the effects picker; false (default) for the instrument picker.</summary>
        public bool IsEffect { get; init; }
        /// <summary>Optional UI art for the instrument's channel strip (a resource filename). Null
        /// (the default) shows no art.</summary>
        public string? ChannelArt { get; init; }
        /// <summary>True for instruments that load a song's own bundled resources — the Capacitor
        /// (drum kit) and the SoundFont Player.</summary>
        public bool RequiresSongResources { get; init; }
    }

    /// <summary>The single source of truth for the picker lists — instruments and effects alike.</summary>
    public static class InstrumentCatalog
    {
        /// <summary>Adds <paramref name="definition"/>'s id to <paramref name="byName"/>'s
        /// list for its own name.</summary>
        public static void AddFactoryId(System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Guid>> byName, ModuleDefinition definition)
        {
            // The list is created only the first time a name is seen. Later definitions with that
            // name append to it.
            if (!byName.TryGetValue(definition.Name, out System.Collections.Generic.List<Guid>? list))
            {
                byName[definition.Name] = list = new System.Collections.Generic.List<Guid>();
            }
            // Ids are not de-duplicated, so adding the same definition twice stores its id twice.
            list.Add(definition.Id);
        }

        /// <summary>True when <paramref name="byName"/> holds ids for <paramref name="entry"/>'s
        /// name but not the entry's own id — a snapshot superseded by a different factory shape
        /// sharing its name.</summary>
        public static bool IsSupersededFactoryEntry(ModuleDefinition entry, IReadOnlyDictionary<string, System.Collections.Generic.List<Guid>> byName)
            => byName.TryGetValue(entry.Name, out System.Collections.Generic.List<Guid>? ids) && !ids.Contains(entry.Id);

        /// <summary>Resolves a catalog entry's own channel-art picture (see
        /// <see cref="CatalogEntry.ChannelArt"/>). Returns null when the entry has no art of its
        /// own, or when the id isn't a catalog entry at all.</summary>
        public static string? ChannelArtFor(Guid? sourceDefinitionId)
            => sourceDefinitionId is Guid id && ArtByDefinition.TryGetValue(id, out string? art) ? art : null;

        /// <summary>Every instrument and effect, in the order the picker shows.</summary>
        public static IReadOnlyList<CatalogEntry> All { get; } = Build();

        // Built once. An entry whose definition can't build drops out — ArtByDefinition.TryGetValue
        // just misses for its id, exactly like a device with no catalog entry at all.
        static readonly System.Collections.Generic.Dictionary<Guid, string> ArtByDefinition = BuildArtLookup();

        /// <summary>
        /// All must already be built when this runs. Static initializers run in textual order, so
        /// All has to stay declared above ArtByDefinition, or this loop would see null.
        /// </summary>
        static System.Collections.Generic.Dictionary<Guid, string> BuildArtLookup()
        {
            System.Collections.Generic.Dictionary<Guid, string> map = new System.Collections.Generic.Dictionary<Guid, string>();
            foreach (CatalogEntry entry in All)
            {
                if (string.IsNullOrWhiteSpace(entry.ChannelArt)) continue;
                // The indexer overwrites rather than throwing, so if two entries build the same
                // id, the later entry's art wins.
                try { map[entry.BuildDefinition().Id] = entry.ChannelArt; } catch { }
            }
            return map;
        }

        // An entry's editor layout id — derived deterministically from its source definition id,
        // but distinct from it.
        static Guid LayoutIdFor(ChainDevice device)
        {
            // A device without a source id still gets a layout id, and all such devices share that
            // same one.
            byte[] bytes = (device.SourceDefinitionId ?? Guid.Empty).ToByteArray();
            // Flipping the top bit of the last byte, e.g. 0x12 to 0x92, always changes the Guid,
            // so the layout id never equals the source id. Flipping it again gives the source id
            // back.
            bytes[^1] ^= 0x80;
            return new Guid(bytes);
        }

        static List<CatalogEntry> Build()
        {
            // List order is picker order: the 4-tap echo, then stock effects, built-in effects,
            // and the instruments last.
            var list = new List<CatalogEntry>
            {
                new CatalogEntry { Name = "4-tap echo", Category = "Delay", BuildDefinition = FourTapEchoModule.Build, BuildDevice = FourTapEchoModule.BuildDevice, BuildUi = FourTapEchoUi.Build, IsEffect = true },
            };
            foreach ((string Name, Func<ModuleDefinition> Def, Func<ChainDevice> Device) entry in StockEffects.All)
            {
                string effectName = entry.Name;
                Func<ChainDevice> buildDevice = entry.Device;
                list.Add(new CatalogEntry
                {
                    Name = LegacyEffects.PickerName(entry.Def().Id, effectName),
                    Category = StockEffects.CategoryOf(effectName),
                    BuildDefinition = entry.Def, BuildDevice = entry.Device,
                    BuildUi = () => StockEffectUi.Build(effectName, LayoutIdFor(buildDevice())),
                    IsEffect = true
                });
            }
            foreach (EffectDeclaration effect in BuiltInEffects.All)
            {
                EffectDeclaration captured = effect;
                list.Add(new CatalogEntry { Name = effect.Name, Category = effect.Category, BuildDefinition = () => EffectTemplate.BuildDefinition(captured), BuildDevice = () => EffectTemplate.BuildDevice(captured), BuildUi = () => EffectPanel.Build(captured), IsEffect = true });
            }
            // ToList gives each caller its own list, so edits to it don't touch KorbenPresets.All.
            list.Add(new CatalogEntry { Name = "Korben", Category = "Dynamics", BuildDefinition = () => KorbenModule.Build(), BuildDevice = () => KorbenModule.CreateDevice(), BuildPresets = () => KorbenPresets.All.ToList(), BuildUi = KorbenUi.Build, IsEffect = true });
            list.Add(new CatalogEntry { Name = "Capacitor", Category = "Drums", BuildDefinition = CapacitorModule.Build, BuildDevice = CapacitorModule.BuildDevice, BuildUi = CapacitorUi.Build, RequiresSongResources = true });
            list.Add(new CatalogEntry { Name = "Chip", Category = "Chip", BuildDefinition = ChipModule.Build, BuildDevice = ChipModule.BuildDevice, BuildPresets = ChipPresets.BuildAll, BuildUi = ChipUi.Build });
            list.Add(new CatalogEntry { Name = "Synth kit", Category = "Drums", BuildDefinition = SynthDrumKitModule.Build, BuildDevice = SynthDrumKitModule.BuildDevice, BuildPresets = SynthDrumKitPresets.BuildAll, BuildUi = SynthDrumKitModule.BuildUi });
            list.Add(new CatalogEntry { Name = "SoundFont Player", Category = "Rompler", BuildDefinition = SoundFontPlayerModule.Build, BuildDevice = SoundFontPlayerModule.BuildDevice, BuildUi = SoundFontPlayerUi.Build, RequiresSongResources = true });
            return list;
        }
    }
}
