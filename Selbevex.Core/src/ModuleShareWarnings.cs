/*
 * Lists licence-to-hear instruments in a song that carry a product code, grouped by product. For
 * walks every channel's chain through DevicesIn and the recursive Walk, and gathers each product's
 * first-seen ref and the channels that use it. Channels and ChannelName turn those channel lists
 * into readable text for the warning shown to the person.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Selbevex.Core;

/// <summary>What the share flow (SPEC 209) warns about: something might not travel, but won't be blocked.</summary>
public static class ModuleShareWarnings
{
    /// <summary>The instruments that would stay locked in the recipient's library: licence-to-hear
    /// instruments with a product code, one warning per product, listing the channels that use it.</summary>
    public static IReadOnlyList<ModuleShareWarning> For(Song song)
    {
        if (song == null)
        {
            // A null song gives an empty list rather than a throw.
            return [];
        }
        Dictionary<string, (ModuleRef Ref, List<string> Channels)> byProduct = new(StringComparer.OrdinalIgnoreCase);
        for (int ci = 0; ci < song.Channels.Count; ci++)
        {
            string channel = ChannelName(song.Channels[ci], ci);
            foreach (ChainDevice device in DevicesIn(song.Channels[ci]))
            {
                ModuleRef? moduleRef = device.Ref;
                // A ref with no Permissions is judged by a fresh ModulePermissions, and a blank
                // product code leaves nothing to group by, so either case is skipped.
                if (moduleRef == null || !(moduleRef.Permissions ?? new ModulePermissions()).LicenceToHear
                    || string.IsNullOrWhiteSpace(moduleRef.ProductCode))
                {
                    continue;
                }
                // Product codes are compared ignoring case, so "ABC" and "abc" share one warning,
                // and the ref seen first supplies its name and author.
                if (!byProduct.TryGetValue(moduleRef.ProductCode, out (ModuleRef Ref, List<string> Channels) found))
                {
                    found = (moduleRef, []);
                    byProduct[moduleRef.ProductCode] = found;
                }
                // A channel that uses the same product on several devices is listed once, in the
                // order the channels were first seen.
                if (!found.Channels.Contains(channel))
                {
                    found.Channels.Add(channel);
                }
            }
        }
        List<ModuleShareWarning> result = new(byProduct.Count);
        foreach ((ModuleRef moduleRef, List<string> channels) in byProduct.Values)
        {
            result.Add(new ModuleShareWarning(moduleRef.ProductCode, moduleRef.Name, moduleRef.AuthorName, channels));
        }
        // Warnings are ordered by instrument name, compared in the current culture and ignoring
        // case.
        result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        return result;
    }

    /// <summary>Channels as spoken text: "Lead", "Lead and Bass", "Lead, Bass and Pad".</summary>
    public static string Channels(IReadOnlyList<string> channels)
    {
        if (channels == null || channels.Count == 0)
        {
            return "";
        }
        StringBuilder text = new();
        for (int i = 0; i < channels.Count; i++)
        {
            if (i > 0)
            {
                // For ["Lead", "Bass", "Pad"], i=1 appends ", " and i=2 appends " and ", giving
                // "Lead, Bass and Pad".
                text.Append(i == channels.Count - 1 ? " and " : ", ");
            }
            text.Append(channels[i]);
        }
        return text.ToString();
    }

    /// <summary>A channel's display name, falling back to a numbered default when it has none.</summary>
    public static string ChannelName(Channel channel, int index)
    {
        if (channel == null || string.IsNullOrWhiteSpace(channel.Name))
        {
            // The index is zero-based, so index 0 becomes "channel 1".
            return $"channel {index + 1}";
        }
        return channel.Name.Trim();
    }

    private static IEnumerable<ChainDevice> DevicesIn(Channel channel)
    {
        foreach (ChainDevice device in channel.Chain)
        {
            foreach (ChainDevice walked in Walk(device))
            {
                yield return walked;
            }
        }
    }

    /// <summary>
    /// Depth-first: the device itself, then every device chained inside each of its components,
    /// then its sub-devices, each walked in turn.
    /// </summary>
    private static IEnumerable<ChainDevice> Walk(ChainDevice device)
    {
        yield return device;
        foreach (ModuleInstance instance in device.Components)
        {
            foreach (ChainDevice chained in instance.Chain)
            {
                foreach (ChainDevice walked in Walk(chained))
                {
                    yield return walked;
                }
            }
        }
        foreach (ChainDevice sub in device.SubDevices)
        {
            foreach (ChainDevice walked in Walk(sub))
            {
                yield return walked;
            }
        }
    }
}
