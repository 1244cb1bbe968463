/*
 * Turns a bundle manifest's JSON text into a list of image records, each holding an id, a display
 * name and a lowercased hash string. Null, blank or wrong-shaped input gives an empty list instead
 * of an error, but text that isn't valid JSON still throws from JsonDocument.Parse.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Selbevex.Core;

public sealed record BundleImage(Guid Id, string Name, string Sha256)
{
    // The "images" array of a bundle manifest; entries without an id or a hash are skipped.
    public static List<BundleImage> ReadMap(string? manifestJson)
    {
        List<BundleImage> images = new List<BundleImage>();
        // Blank text returns before parsing, because JsonDocument.Parse would throw on it.
        if (string.IsNullOrWhiteSpace(manifestJson))
        {
            return images;
        }
        using JsonDocument document = JsonDocument.Parse(manifestJson);
        // The root must be an object holding an "images" array; anything else yields the empty
        // list.
        if (document.RootElement.ValueKind != JsonValueKind.Object
            || !document.RootElement.TryGetProperty("images", out JsonElement array)
            || array.ValueKind != JsonValueKind.Array)
        {
            return images;
        }
        foreach (JsonElement element in array.EnumerateArray())
        {
            // The id must also parse as a Guid, so an entry whose id is a non-GUID string is
            // dropped.
            if (element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty("id", out JsonElement idElement)
                && idElement.ValueKind == JsonValueKind.String
                && Guid.TryParse(idElement.GetString(), out Guid id)
                && element.TryGetProperty("sha256", out JsonElement shaElement)
                && shaElement.ValueKind == JsonValueKind.String)
            {
                string name = element.TryGetProperty("name", out JsonElement nameElement) && nameElement.ValueKind == JsonValueKind.String
                    ? nameElement.GetString() ?? ""
                    : "";
                // The hash is lowercased, so "AB12" and "ab12" are stored the same way.
                images.Add(new BundleImage(id, name, (shaElement.GetString() ?? "").ToLowerInvariant()));
            }
        }
        return images;
    }
}
