namespace Selbevex.Core;

/// <summary>
/// How an explorer narrows a list by a typed query.
/// </summary>
public static class ExplorerSearch
{
    /// <summary>
    /// True when any field contains the query, case-insensitively. An empty query
    /// matches every item: clearing the box shows the whole list.
    /// </summary>
    public static bool Matches(string? query, params string?[] fields)
    {
        // A null or whitespace-only query counts as empty; surrounding spaces in the query are
        // ignored.
        string trimmed = (query ?? "").Trim();
        if (trimmed.Length == 0)
            return true;
        // Checked after the empty-query test, so a null field array still matches an empty query.
        if (fields == null)
            return false;
        foreach (string? field in fields)
            if (field != null && field.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// The matching items with their original indices, so that displaying a filtered
    /// list still selects the right underlying object.
    /// </summary>
    public static List<(int Index, T Item)> Filter<T>(
        IReadOnlyList<T> items, string? query, Func<T, string?[]> fields)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(fields);
        var result = new List<(int Index, T Item)>(items.Count);
        for (int i = 0; i < items.Count; i++)
            if (Matches(query, fields(items[i])))
                result.Add((i, items[i]));
        return result;
    }
}
