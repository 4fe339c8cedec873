/*
 * Holds a fixed, case-sensitive map from event name to the property keys that event may carry, and
 * answers membership questions against it. FilterProps trims a caller's props to that allow-list,
 * keeping at most MaxProps entries and cutting each value to MaxPropValueLength characters.
 */
using System;
using System.Collections.Generic;

namespace Alnerio.Application.Telemetry;

/// <summary>What may leave as an event and which of its properties are permitted. Unknown
/// events and unknown props are dropped.</summary>
public static class TelemetryCatalog
{
    public const int MaxProps = 10;
    public const int MaxPropValueLength = 100;

    /// <summary>
    /// Names and keys compare ordinally, so "App_Started" is not a known event; daily_active has an
    /// empty set and may carry no props at all.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HashSet<string>> Allowed =
        new Dictionary<string, HashSet<string>>(StringComparer.Ordinal)
        {
            ["app_started"] = new(StringComparer.Ordinal) { "is_setup_complete" },
            ["daily_active"] = new(StringComparer.Ordinal),
            ["screen_viewed"] = new(StringComparer.Ordinal) { "screen_name" },
            ["feature_used"] = new(StringComparer.Ordinal) { "feature_key" },
            ["error_occurred"] = new(StringComparer.Ordinal) { "category_code", "screen" },
        };

    public static bool IsKnownEvent(string eventName) =>
        !string.IsNullOrEmpty(eventName) && Allowed.ContainsKey(eventName);

    /// <summary>
    /// False both for an unknown event and for a key outside that event's set.
    /// </summary>
    public static bool IsAllowedProp(string eventName, string key) =>
        Allowed.TryGetValue(eventName, out var props) && props.Contains(key);

    /// <summary>The props that may accompany <paramref name="eventName"/>, each capped at
    /// the value length limit.</summary>
    public static IReadOnlyDictionary<string, string> FilterProps(
        string eventName, IReadOnlyDictionary<string, string> props)
    {
        // An unknown event, or one with an empty allow-list such as daily_active, gets a fresh
        // empty dictionary and props is never read.
        if (!Allowed.TryGetValue(eventName, out var allow) || allow.Count == 0)
            return new Dictionary<string, string>();

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in props)
        {
            // The cap counts kept props, not inspected ones, so skipped keys use no slot; no set
            // above allows more than two keys.
            if (result.Count >= MaxProps)
                break;
            // A null value is kept as is; a 150-character value keeps its first 100 characters.
            if (allow.Contains(kv.Key))
                result[kv.Key] = kv.Value is { Length: > MaxPropValueLength }
                    ? kv.Value[..MaxPropValueLength]
                    : kv.Value;
        }
        return result;
    }
}
