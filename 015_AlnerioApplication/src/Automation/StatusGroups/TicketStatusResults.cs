using System.Text.Json.Serialization;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Automation.Enums;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>
/// The answer of a status write: whether it changed anything, the chip now held, the code it
/// left and who moved it, with the ticket when the caller reloaded it.
/// </summary>
public record TicketStatusChangeResult(
    bool Changed,
    TicketStatusChipDto Current,
    string? PreviousCode,
    TicketStatusSource Source,
    TicketDto? Ticket)
{
    /// <summary>The close or void the status ran ("Closed" / "Voided"); null for a plain write.</summary>
    public string? MoneyEffectApplied { get; init; }

    /// <summary>The close/void/follow that ran with the write; its signals are sent after the commit.</summary>
    [JsonIgnore]
    public StatusEffectRun? EffectRun { get; init; }
}

/// <summary>What a closing or voiding status ran, kept for the signals after the commit.</summary>
public sealed class StatusEffectRun
{
    public CloseValidation? Close { get; init; }
    public bool CloseWasHeld { get; init; }
    public VoidValidation? Void { get; init; }
    public FollowOutcome? Follow { get; init; }
}

/// <summary>A ticket's status in one group, as rendered.</summary>
public record TicketStatusChipDto(
    Guid GroupId,
    string GroupCode,
    string GroupNameAr,
    string GroupNameEn,
    Guid StateId,
    string StateCode,
    string StateNameAr,
    string StateNameEn,
    string Color,
    bool IsTerminal,
    DateTime ChangedAt,
    string MoneyEffect);

/// <summary>The ticket's money state as rendered: the state, the money standing, the balance left
/// and whether a timer is running.</summary>
public record TicketMoneyChipDto(
    string State,
    string Money,
    decimal RemainingBalance,
    bool TimerRunning);

/// <summary>The status a ticket's sale-close is held for: closing happens on entering it.</summary>
public record TicketCloseOnStatusDto(
    Guid GroupId,
    Guid StateId,
    string StateCode,
    string StateNameAr,
    string StateNameEn);
