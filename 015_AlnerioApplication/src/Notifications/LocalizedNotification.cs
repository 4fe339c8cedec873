using System.Text.Json;

namespace Alnerio.Application.Notifications;

/// <summary>
/// A stored notification message as a localization key plus parameters, not rendered text: the
/// inbox translates it in the reader's own language at render time. Encoded as the JSON object
/// <c>{"key":"lowStock","params":{"count":3}}</c>.
/// </summary>
public static class LocalizedNotification
{
    public static string Encode(string key, IReadOnlyDictionary<string, object?> parameters)
        => JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["key"] = key,
            ["params"] = parameters,
        });

    /// <summary>
    /// Encodes, shortening the free-text parameter <paramref name="textKey"/> so the whole message
    /// fits in <paramref name="maxMessageLength"/> characters.
    /// </summary>
    public static string EncodeWithin(
        string key, IReadOnlyDictionary<string, object?> parameters, string textKey, int maxMessageLength)
    {
        var encoded = Encode(key, parameters);
        if (encoded.Length <= maxMessageLength
            || !parameters.TryGetValue(textKey, out var value)
            || value is not string text)
            return encoded;

        var shortened = new Dictionary<string, object?>(parameters);
        // Each pass trims by the overshoot; escaping can make a character cost more than one, so repeat.
        while (encoded.Length > maxMessageLength && text.Length > 0)
        {
            var overshoot = encoded.Length - maxMessageLength;
            text = text[..Math.Max(0, text.Length - overshoot - 1)];
            shortened[textKey] = text + "…";
            encoded = Encode(key, shortened);
        }
        return encoded;
    }
}
