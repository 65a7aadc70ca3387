/*
 * Culture-invariant value conversion.
 */
using System.Globalization;
using QuaraNo.Common.Extensions;

namespace QuaraNo.Common.Convert;

public static class ConvertValue
{
    /// <summary>The value converted to T (a nullable T too), or default when it can't be converted.</summary>
    public static T To<T>(object value)
    {
        try
        {
            return value == null ? default : (T)System.Convert.ChangeType(value, typeof(T).NormalizeFieldType(), CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            return default;
        }
    }
}
