using System;
using System.Collections.Generic;

namespace Selbevex.Core;

// Pure helpers behind a `chain` element: the card stack that renders a chain-hosting module inside another
// module's surface. The socket walks slots itself (which slot is index i isn't derivable from the component
// alone for a repeated type).
public static class ModuleUiChain
{
    // The resolved host plus which occurrence of that type it is (0-based). Null/-1 when no instance fills the
    // slot - socket renders nothing.
    public static (ModuleInstance? Chain, int Occurrence) Resolve(ChainDevice device, string chainTypeId, string slot)
    {
        // Null device or empty type id resolves to nothing, the same as no match.
        if (device is null || string.IsNullOrEmpty(chainTypeId))
        {
            return (null, -1);
        }

        Dictionary<Guid, string> slots = PresetMath.ComponentSlots(device.Components);
        int occurrence = 0;
        foreach (ModuleInstance component in device.Components)
        {
            if (!string.Equals(component.ModuleTypeId, chainTypeId, StringComparison.Ordinal))
            {
                continue;
            }

            // An empty slot takes the first instance of the type. Otherwise the slot name must
            // match exactly (ordinal).
            if (string.IsNullOrEmpty(slot) || (slots.TryGetValue(component.Id, out string? componentSlot) && string.Equals(componentSlot, slot, StringComparison.Ordinal)))
            {
                return (component, occurrence);
            }

            // Occurrence counts only earlier components of the same type, whatever their slot. If
            // the third such component matches, the result is 2.
            occurrence++;
        }

        return (null, -1);
    }

    // Card placement: device i's card starts at i*(h + gap) within the panel, with the add button after
    // the last card. Single source for render, hit-test padding and panel height.
    public readonly record struct Card(ChainDevice Device, float Y);

    public static List<Card> Cards(ModuleInstance? chain, float cardHeight, float gap)
    {
        List<Card> cards = new();
        if (chain is null)
        {
            return cards;
        }

        float y = 0f;
        foreach (ChainDevice device in chain.Chain)
        {
            cards.Add(new Card(device, y));
            // With cardHeight 60 and gap 8, cards sit at Y 0, 68 and 136.
            y += cardHeight + gap;
        }

        return cards;
    }

    /// <summary>
    /// Matches where the next card would start. Three cards at 60 + 8 put the button at 204. A null
    /// or empty chain puts it at 0.
    /// </summary>
    public static float AddButtonY(ModuleInstance? chain, float cardHeight, float gap) => (chain?.Chain.Count ?? 0) * (cardHeight + gap);

    public static float ContentHeight(ModuleInstance? chain, float cardHeight, float gap, float addHeight) => AddButtonY(chain, cardHeight, gap) + addHeight;
}
