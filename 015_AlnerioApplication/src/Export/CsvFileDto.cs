using System.Globalization;

namespace Alnerio.Application.Export;

/// <summary>A generated CSV file ready to send as a download.</summary>
public sealed record CsvFileDto(byte[] CsvBytes, string FileName);

/// <summary>
/// Deterministic cell formatting for exports: ISO-8601 UTC dates and dot-decimal
/// invariant numbers, independent of the server's display culture.
/// </summary>
internal static class ExportFormat
{
    public static string Date(DateTime? value)
    {
        // A null value yields an empty cell rather than a placeholder date.
        if (value is null)
        {
            return string.Empty;
        }

        // Local values are converted to UTC; Unspecified and Utc values are only relabelled as UTC
        // without shifting the clock, so an Unspecified time is assumed to already be UTC.
        var utc = value.Value.Kind == DateTimeKind.Local
            ? value.Value.ToUniversalTime()
            : DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);

        return utc.ToString("o", CultureInfo.InvariantCulture);
    }

    public static string Num(decimal value) =>
        value.ToString(CultureInfo.InvariantCulture);

    public static string Num(decimal? value) =>
        value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Rounds to two places with midpoints away from zero, so 2.345 becomes "2.35" and -2.345
    /// becomes "-2.35", rather than banker's rounding to even.
    /// </summary>
    public static string Money(decimal value) =>
        decimal.Round(value, 2, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);

    public static string Money(decimal? value) =>
        value is null ? string.Empty : Money(value.Value);

    public static string Id(Guid value) => value.ToString();

    public static string Id(Guid? value) => value?.ToString() ?? string.Empty;
}
