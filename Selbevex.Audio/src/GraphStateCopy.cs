using System.Reflection;
using System.Runtime.CompilerServices;

namespace Selbevex.Audio;

/// <summary>
/// Deep copies of a graph's running state, for snapshots: every object of this assembly's
/// engine and DSP state, every array and every generic collection is copied, sharing preserved;
/// the song model, descriptors, services and anything else outside is kept by reference.
/// </summary>
internal static class GraphStateCopy
{
    private static readonly ConditionalWeakTable<Type, FieldInfo[]> Fields = new();
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, bool> Refs = new();
    private static readonly HashSet<Type> Shared =
        [typeof(ModuleDescriptor), typeof(PortDescriptor), typeof(MeterDescriptor), typeof(GraphServices), typeof(GraphContext), typeof(ChannelModuleGraph)];

    /// <summary>A copy of <paramref name="root"/> and the bytes its copied arrays and objects take.</summary>
    public static T Copy<T>(T root, out long bytes) where T : class
    {
        var copies = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        long size = 0;
        var copy = (T)Copy(root, copies, ref size)!;
        bytes = size;
        return copy;
    }

    private static bool Copied(Type type) =>
        !Shared.Contains(type) && (type.IsArray || type.Assembly == typeof(GraphStateCopy).Assembly
            || (type.IsGenericType && type.Namespace == "System.Collections.Generic"));

    private static object? Copy(object? value, Dictionary<object, object> copies, ref long bytes)
    {
        if (value is null) return null;
        var type = value.GetType();
        if (type.IsValueType)
        {
            // The value arrives boxed, so its reference fields can be replaced in place.
            if (Deep(type))
                foreach (var field in FieldsOf(type))
                    if (Deep(field.FieldType)) field.SetValue(value, Copy(field.GetValue(value), copies, ref bytes));
            return value;
        }
        if (!Copied(type)) return value;
        if (copies.TryGetValue(value, out var done)) return done;
        if (value is Array array)
        {
            var clone = (Array)array.Clone();
            copies[value] = clone;
            var element = type.GetElementType()!;
            bytes += 24 + (element.IsPrimitive ? Buffer.ByteLength(array) : (long)array.Length * (element.IsValueType ? 16 : 8));
            if (Deep(element))
            {
                var index = 0;
                foreach (var item in array)
                    clone.SetValue(Copy(item, copies, ref bytes), IndexOf(array, index++));
            }
            return clone;
        }
        var copy = RuntimeHelpers.GetUninitializedObject(type);
        copies[value] = copy;
        bytes += 24;
        foreach (var field in FieldsOf(type))
            field.SetValue(copy, Copy(field.GetValue(value), copies, ref bytes));
        return copy;
    }

    private static int[] IndexOf(Array array, int flat)
    {
        var indices = new int[array.Rank];
        for (var d = array.Rank - 1; d >= 0; d--)
        {
            var length = array.GetLength(d);
            indices[d] = flat % length;
            flat /= length;
        }
        return indices;
    }

    /// <summary>Whether values of the type can hold a reference: classes, and structs with such a field.</summary>
    private static bool Deep(Type type) => Refs.GetOrAdd(type, static t =>
        !t.IsValueType || (!t.IsPrimitive && !t.IsEnum && FieldsOf(t).Any(f => f.FieldType != t && Deep(f.FieldType))));

    private static FieldInfo[] FieldsOf(Type type) => Fields.GetValue(type, static t =>
    {
        var fields = new List<FieldInfo>();
        for (var at = t; at is not null && at != typeof(object); at = at.BaseType)
            fields.AddRange(at.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
        return fields.ToArray();
    });
}
