namespace Alnerio.RuleEngine.Abstractions;

/// <summary>
/// Descriptor for an action type.
/// Each module implements this interface to provide metadata about an action type.
/// </summary>
public interface IActionTypeDescriptor
{
    /// <summary>
    /// Unique identifier for the action type (e.g., "sendEmail", "changeTicketStatus").
    /// </summary>
    string ActionType { get; }

    /// <summary>
    /// Display name in Arabic.
    /// </summary>
    string DisplayNameAr { get; }

    /// <summary>
    /// Display name in English.
    /// </summary>
    string DisplayNameEn { get; }

    /// <summary>
    /// Parameters that this action type accepts.
    /// </summary>
    IReadOnlyList<ActionParameterDescriptor> Parameters { get; }

    /// <summary>
    /// Event payload field names this action reads at execution time. Ticket-scoped actions
    /// must include <c>ticketId</c>. An action that reads no payload fields returns the default.
    /// </summary>
    IReadOnlyList<string> RequiredFacts => Array.Empty<string>();

    /// <summary>
    /// Ticket-state names the target ticket must be in at execution time. <see langword="null"/>
    /// means the action sets an absolute state and has no in-state precondition.
    /// </summary>
    IReadOnlyCollection<string>? RequiredTicketStates => null;
}

/// <summary>
/// Descriptor for an action parameter.
/// </summary>
public record ActionParameterDescriptor(
    string ParameterName,
    string DisplayNameAr,
    string DisplayNameEn,
    ActionParameterType ParameterType,
    bool IsRequired,
    object? DefaultValue = null
);
