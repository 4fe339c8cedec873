using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alnerio.Api.Serialization;

/// <summary>
/// Nullable companion to <see cref="UtcDateTimeJsonConverter"/>. Delegates non-null values
/// to the inner converter for consistent Z-suffix emission; keeps null values as JSON null.
/// </summary>
public sealed class UtcNullableDateTimeJsonConverter : JsonConverter<DateTime?>
{
    /// <summary>
    /// One shared instance is enough because the inner converter holds no per-call state.
    /// </summary>
    private static readonly UtcDateTimeJsonConverter Inner = new();

    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The null token has to be handled here; the inner reader would throw on it.
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }
        // The inner converter then applies the same UTC normalization as for non-nullable values.
        return Inner.Read(ref reader, typeof(DateTime), options);
    }

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        // Null becomes JSON null instead of a default date.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        Inner.Write(writer, value.Value, options);
    }
}
