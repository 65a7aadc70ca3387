/*
 * A key and its text, and the W3C date-time form of a DateTime.
 */
using System.Globalization;

namespace QuaraNo.Common;

public class KeyValueModel<T>
{
    public T Id { get; set; }
    public string Label { get; set; }
}

public static class DateTimeExtensions
{
    /// <summary>The W3C date-time form, e.g. 2026-12-18T09:53:15+01:00.</summary>
    public static string ConvertDateToW3CTime(this DateTime date)
    {
        return date.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
    }
}
