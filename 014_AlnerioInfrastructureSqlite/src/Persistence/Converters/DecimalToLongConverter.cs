/*
 * Exposes shared instances of the decimal-to-long value converters, in non-nullable and nullable
 * forms, built with one of two constructor arguments.
 */
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Converters;

public partial class DecimalToLongConverter : ValueConverter<decimal, long>
{
    /// <summary>
    /// A static get-only property is initialized once, so every mapping that uses Monetary shares
    /// one converter instance.
    /// </summary>
    public static DecimalToLongConverter Monetary { get; } = new(10000);
    public static DecimalToLongConverter HighPrecision { get; } = new(1000000);
}

public partial class NullableDecimalToLongConverter : ValueConverter<decimal?, long?>
{
    public static NullableDecimalToLongConverter Monetary { get; } = new(10000);
    public static NullableDecimalToLongConverter HighPrecision { get; } = new(1000000);
}
