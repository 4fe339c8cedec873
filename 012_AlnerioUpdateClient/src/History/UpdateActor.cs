using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alnerio.Update.Client.History;

/// <summary>
/// Attore che ha avviato un <see cref="UpdateAttempt"/>.
/// </summary>
/// <remarks>
/// Il valore di <see cref="Type"/> è tipizzato come <c>string</c> e non come enum.
/// </remarks>
public sealed record UpdateActor(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("id"),
        JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Id = null,
    [property: JsonPropertyName("name"),
        JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Name = null)
{
    /// <summary>Attore di sistema.</summary>
    public static readonly UpdateActor System = new("system");

    /// <summary>Costruisce un'<see cref="UpdateActor"/> di tipo utente.</summary>
    public static UpdateActor User(Guid id, string name) => new("user", id.ToString(), name);
}
