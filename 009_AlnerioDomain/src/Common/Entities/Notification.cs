namespace Alnerio.Domain.Common.Entities;

using Alnerio.Domain.Common.Interfaces;

/// <summary>
/// A persisted notification (ADR-008 D6 "Notifications persisted").
/// Dependent pipelines subscribe to them as events.
/// </summary>
public class Notification : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid UserId { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Severity { get; set; } = "info";
    public bool IsRead { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>Producing feature slice (ADR-008 D6).</summary>
    public string? Source { get; set; }

    /// <summary>
    /// Id is left unset here; Create assigns its own Guid, so only rows loaded from the store come
    /// through this path.
    /// </summary>
    private Notification()
    {
        // EF Core only (ADR-007 Consequences) — populates from a row; SaveChanges assigns the Id.
    }

    /// <summary>
    /// Severity and message are not validated; IsRead always starts false and CreatedAt uses UTC
    /// now.
    /// </summary>
    public static Notification Create(
        Guid tenantId, Guid userId, string message, string severity, string? source = null)
        => new()
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            UserId = userId,
            Message = message,
            Severity = severity,
            Source = source,
            IsRead = false,
            CreatedAt = DateTime.UtcNow,
        };

    /// <summary>
    /// One-way: nothing here sets IsRead back to false.
    /// </summary>
    public void MarkAsRead() => IsRead = true;
}
