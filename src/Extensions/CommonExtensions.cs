/*
 * Small extension methods on dictionaries, lists, strings and types.
 */
namespace QuaraNo.Common.Extensions;

public static class CommonExtensions
{
    /// <summary>The value under the key, or default when the key is missing.</summary>
    public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
    {
        return dictionary.TryGetValue(key, out var value) ? value : default;
    }

    /// <summary>Removes and returns the first item, or default when the list is empty.</summary>
    public static T PopFirstOrDefault<T>(this List<T> list)
    {
        if (list.Count == 0) return default;
        var first = list[0];
        list.RemoveAt(0);
        return first;
    }

    public static string Combine(this IEnumerable<string> values)
    {
        return string.Concat(values);
    }

    /// <summary>True for null too.</summary>
    public static bool IsEmpty<T>(this List<T> list)
    {
        return list == null || list.Count == 0;
    }

    /// <summary>Nullable&lt;T&gt; gives T; any other type stays.</summary>
    public static Type NormalizeFieldType(this Type type)
    {
        return Nullable.GetUnderlyingType(type) ?? type;
    }
}
