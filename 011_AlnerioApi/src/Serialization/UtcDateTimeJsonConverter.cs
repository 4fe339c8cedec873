using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alnerio.Api.Serialization;

/// <summary>
/// Forces all <c>DateTime</c> values to be serialized as UTC ISO 8601 with a <c>Z</c> suffix.
/// <para>
/// Regardless of input kind, it emits <c>"yyyy-MM-ddTHH:mm:ss.fffffffZ"</c>
/// using <see cref="DateTimeKind.Utc"/>. <c>Local</c> input is converted to UTC; for
/// <c>Unspecified</c> input it FORCES Utc by reinterpreting (not shifting) the value's
/// components as UTC.
/// </para>
/// </summary>
public sealed class UtcDateTimeJsonConverter : JsonConverter<DateTime>
{
    /// <summary>
    /// Seven fraction digits keep the full tick precision, so a value written then read back is
    /// unchanged; the literal Z is only true because Write converts to UTC first.
    /// </summary>
    private const string IsoFormat = "yyyy-MM-ddTHH:mm:ss.fffffffZ";

    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // GetDateTime throws on tokens that are not ISO 8601 strings, so numbers or other text
        // fail here rather than in the caller.
        var raw = reader.GetDateTime();
        // On deserialize, normalize whatever we got to UTC.
        return raw.Kind switch
        {
            DateTimeKind.Utc => raw,
            DateTimeKind.Local => raw.ToUniversalTime(),
            _ => DateTime.SpecifyKind(raw, DateTimeKind.Utc),
        };
    }

    /// <summary>
    /// An Unspecified value such as 10:00 goes out as 10:00Z even if it was local time, so callers
    /// must store UTC or mark the Kind.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // Force-cast to UTC regardless of Kind: if Unspecified, SpecifyKind so we
        // emit the "Z" suffix. Local values are converted via ToUniversalTime.
        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
        // Invariant culture keeps the digits and separators fixed whatever the server's current
        // culture is.
        writer.WriteStringValue(utc.ToString(IsoFormat, CultureInfo.InvariantCulture));
    }
}
