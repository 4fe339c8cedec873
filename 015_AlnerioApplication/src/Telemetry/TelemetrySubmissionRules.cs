/*
 * Checks incoming event lists and feedback fields against fixed count and length limits, returning
 * a readable message for the first breach or null when all pass. Event checks reuse the catalog's
 * names, allowed props and limits, so a list is rejected here for what FilterProps would silently
 * drop. NormalizeCategory maps any unrecognised feedback category to "other".
 */
using System;
using System.Collections.Generic;

namespace Alnerio.Application.Telemetry;

/// <summary>Validation bounds for telemetry event lists and feedback submissions. Limits count
/// characters.</summary>
public static class TelemetrySubmissionRules
{
    public const int MaxEventsPerRequest = 20;
    public const int MaxFeedbackMessage = 2000;

    /// <summary>The contact is any way to reach the customer — e-mail, phone, handle.</summary>
    public const int MaxFeedbackContact = 200;

    public const int MaxFeedbackScreen = 200;

    /// <summary>The validation code for a rejected event list.</summary>
    public const string InvalidEventsCode = "TELEMETRY_EVENTS_INVALID";

    /// <summary>The validation code for feedback that exceeds a length limit.</summary>
    public const string FeedbackTooLongCode = "FEEDBACK_TOO_LONG";

    /// <summary>
    /// Stops at the first failure in list order: 21 events fail on count before any event is
    /// inspected, and an empty list returns null.
    /// </summary>
    public static string? CheckEvents(IReadOnlyList<(string EventName, IReadOnlyDictionary<string, string>? Props)> events)
    {
        if (events.Count > MaxEventsPerRequest)
            return $"At most {MaxEventsPerRequest} events per request.";
        foreach (var (eventName, props) in events)
        {
            // One unknown name rejects the whole list rather than being skipped.
            if (eventName is null || !TelemetryCatalog.IsKnownEvent(eventName))
                return "Unknown telemetry event.";
            // Missing props are accepted and mean the event carries none.
            if (props is null)
                continue;
            if (props.Count > TelemetryCatalog.MaxProps)
                return $"At most {TelemetryCatalog.MaxProps} props per event.";
            foreach (var kv in props)
            {
                if (!TelemetryCatalog.IsAllowedProp(eventName, kv.Key))
                    return $"Prop '{kv.Key}' is not allowed on '{eventName}'.";
                // Null values pass; a value of exactly 100 characters passes, 101 fails.
                if (kv.Value is not null && kv.Value.Length > TelemetryCatalog.MaxPropValueLength)
                    return $"Prop values are at most {TelemetryCatalog.MaxPropValueLength} characters.";
            }
        }
        return null;
    }

    /// <summary>
    /// message is read directly and must not be null; a null contact or screen skips its check.
    /// </summary>
    public static string? CheckFeedback(string message, string? contact, string? screen)
    {
        if (message.Length > MaxFeedbackMessage)
            return $"The message is at most {MaxFeedbackMessage} characters.";
        if (contact is not null && contact.Length > MaxFeedbackContact)
            return $"The contact is at most {MaxFeedbackContact} characters.";
        if (screen is not null && screen.Length > MaxFeedbackScreen)
            return $"The screen is at most {MaxFeedbackScreen} characters.";
        return null;
    }

    private static readonly HashSet<string> Categories = new(StringComparer.Ordinal) { "bug", "idea", "other" };

    /// <summary>
    /// Matching is ordinal, so "Bug" or null both become "other".
    /// </summary>
    public static string NormalizeCategory(string? category) =>
        category is not null && Categories.Contains(category) ? category : "other";
}
