using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Alnerio.Infrastructure.Sqlite.Persistence.Converters;

/// <summary>
/// Stores a decimal as a whole number of 1/scale units: with scale 10000, 12.3456 is stored as
/// 123456 and read back as 12.3456. Digits finer than the scale are rounded away.
/// </summary>
public partial class DecimalToLongConverter
{
    public DecimalToLongConverter(long scale)
        : base(v => (long)Math.Round(v * scale), v => (decimal)v / scale)
    {
    }
}

public partial class NullableDecimalToLongConverter
{
    public NullableDecimalToLongConverter(long scale)
        : base(v => v.HasValue ? (long?)Math.Round(v.Value * scale) : null,
               v => v.HasValue ? (decimal?)v.Value / scale : null)
    {
    }
}
