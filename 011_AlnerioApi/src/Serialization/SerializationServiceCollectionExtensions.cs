using Microsoft.Extensions.DependencyInjection;

namespace Alnerio.Api.Serialization;

/// <summary>
/// Serialization helpers wired into the DI container. Call from <c>Program.cs</c>
/// alongside the rest of the API configuration.
/// </summary>
public static class SerializationServiceCollectionExtensions
{
    /// <summary>
    /// Registers the UTC-normalizing <see cref="UtcDateTimeJsonConverter"/> (and its nullable
    /// counterpart) with both the minimal-API <c>HttpJsonOptions</c> (used by
    /// <c>TypedResults.Ok</c> paths) and the SignalR JSON hub protocol options.
    /// </summary>
    public static IServiceCollection AddUtcJsonSerialization(this IServiceCollection services)
    {
        // Minimal-API path: TypedResults.Ok / JsonResult use HttpJsonOptions.
        services.ConfigureHttpJsonOptions(options =>
        {
            // Both converters are needed; the DateTime converter alone does not cover DateTime?
            // properties.
            options.SerializerOptions.Converters.Add(new UtcDateTimeJsonConverter());
            options.SerializerOptions.Converters.Add(new UtcNullableDateTimeJsonConverter());
        });

        // SignalR live-event path: every hub frame uses this serializer for the
        // payload value.
        services.Configure<Microsoft.AspNetCore.SignalR.JsonHubProtocolOptions>(options =>
        {
            // Hub payloads use their own serializer options, so without these lines pushed events
            // would carry dates in the default format, which drops the Z for Unspecified values.
            options.PayloadSerializerOptions.Converters.Add(new UtcDateTimeJsonConverter());
            options.PayloadSerializerOptions.Converters.Add(new UtcNullableDateTimeJsonConverter());
        });

        // Returning the collection lets the call be chained with other registrations.
        return services;
    }
}
