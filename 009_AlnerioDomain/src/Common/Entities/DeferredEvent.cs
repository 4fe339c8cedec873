namespace Alnerio.Domain.Common.Entities;

using Alnerio.Domain.Common.Interfaces;

/// <summary>
/// A deferred host event written in the same transaction as the revision it
/// describes (<c>ADR-010</c> D1.3 §5 — the reliable-queue contract). The
/// projection drainer claims Pending rows, folds their payload, runs the effect
/// port, and marks them Done — or parks them Failed with a reason. A row that
/// never turns Done keeps its molecule OPEN.
/// </summary>
public class DeferredEvent : Entity, ITenantScoped
{
    /// <summary>
    /// Column width for Kind; every constant in DeferredEventKinds must fit within 48 characters.
    /// </summary>
    public const int KindMaxLength = 48;
    public const int LastErrorMaxLength = 1000;

    public Guid TenantId { get; set; }
    public string Kind { get; private set; } = string.Empty;
    public int PayloadVersion { get; private set; }
    public Guid? TicketId { get; private set; }
    public string PayloadJson { get; private set; } = "{}";
    public string Status { get; private set; } = DeferredEventStatuses.Pending;
    public string? LastError { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? DoneAt { get; private set; }

    private DeferredEvent()
    {
        // EF Core only (ADR-007 Consequences).
    }

    public static DeferredEvent Create(
        Guid tenantId,
        string kind,
        int payloadVersion,
        Guid? ticketId,
        string payloadJson,
        DateTime createdAt)
    {
        // The check is ordinal and case-sensitive, so "ticketvoided" is rejected; a null kind also
        // fails the check and throws ArgumentException.
        if (!DeferredEventKinds.All.Contains(kind))
            throw new ArgumentException($"Unknown deferred event kind '{kind}'.");
        // Status starts Pending and DoneAt and LastError stay null, so every new row is claimable
        // by the drainer.
        return new DeferredEvent
        {
            TenantId = tenantId,
            Kind = kind,
            PayloadVersion = payloadVersion,
            TicketId = ticketId,
            PayloadJson = payloadJson,
            CreatedAt = createdAt,
        };
    }
}

/// <summary>
/// The event Kinds (<c>ADR-010</c> D1.3 §5.1). A Kind freezes once shipped —
/// rename, never repurpose.
/// </summary>
public static class DeferredEventKinds
{
    public const string TicketStateChanged = "TicketStateChanged";
    public const string TicketStatusChanged = "TicketStatusChanged";
    public const string TicketVoided = "TicketVoided";
    public const string TicketCreated = "TicketCreated";
    public const string ReceiptIssuance = "ReceiptIssuance";
    public const string FollowRetry = "FollowRetry";
    public const string PrintBell = "PrintBell";
    public const string RuleAction = "RuleAction";

    /// <summary>
    /// Create validates against this list, so a new Kind constant must also be added here or Create
    /// rejects it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        TicketStateChanged, TicketStatusChanged, TicketVoided, TicketCreated,
        ReceiptIssuance, FollowRetry, PrintBell, RuleAction,
    ];
}
