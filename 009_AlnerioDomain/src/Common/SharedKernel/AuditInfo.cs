namespace Alnerio.Domain.Common.SharedKernel;

/// <summary>
/// Audit information for entities
/// </summary>
public record AuditInfo(
    UserId CreatedBy,
    DateTime CreatedAt,
    UserId? ModifiedBy = null,
    DateTime? ModifiedAt = null
);
