// Stand-in server, not part of the product: the partial answers the stood-in APIs give when a
// request names the fields it wants.
namespace Selbevex.StandIn;

/// <summary>
/// Keeps the fields a mask names, as in <c>id,name</c> or <c>files(id,name),nextPageToken</c>:
/// an answer is built as dictionaries and lists, and a name with a bracketed list keeps only
/// those fields of the object or of each object in the list under it.
/// </summary>
public static class FieldMask
{
    private sealed class Fields : Dictionary<string, Fields?>;

    /// <summary>The value with only the masked fields; a blank mask or <c>*</c> keeps it whole.</summary>
    public static object Apply(object value, string? mask)
    {
        if (string.IsNullOrWhiteSpace(mask) || mask.Trim() == "*") return value;
        var at = 0;
        return Keep(value, Parse(mask, ref at))!;
    }

    private static object? Keep(object? value, Fields fields) => value switch
    {
        IDictionary<string, object?> map => map
            .Where(field => fields.ContainsKey(field.Key))
            .ToDictionary(field => field.Key, field => fields[field.Key] is { } inner ? Keep(field.Value, inner) : field.Value),
        IEnumerable<object?> list => list.Select(item => Keep(item, fields)).ToList(),
        _ => value,
    };

    private static Fields Parse(string mask, ref int at)
    {
        var fields = new Fields();
        while (at < mask.Length && mask[at] != ')')
        {
            var start = at;
            while (at < mask.Length && mask[at] is not (',' or '(' or ')')) at++;
            var name = mask[start..at].Trim();
            Fields? inner = null;
            if (at < mask.Length && mask[at] == '(')
            {
                at++;
                inner = Parse(mask, ref at);
                at++;
            }
            if (name.Length > 0) fields[name] = inner;
            if (at < mask.Length && mask[at] == ',') at++;
        }
        return fields;
    }
}
