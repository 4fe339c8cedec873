using Alnerio.Domain.POS.Enums;

namespace Alnerio.Application.Settings.DTOs;

/// <summary>نوع الطلب للعرض</summary>
public record TicketTypeDto(
    Guid Id,
    string Code,
    string NameAr,
    string NameEn,
    string Color,
    string Icon,
    ScheduledAtMode ScheduledAtMode,
    bool RequiresCustomer,
    bool RequiresAddress,
    Guid? DefaultPrintTemplateId,
    Guid? TicketNumeratorId,
    bool IsDefault,
    bool IsActive,
    int SortOrder,
    DateTime CreatedAt,
    IReadOnlyList<Guid> RequiredEntityTypeIds,
    string RequiredEntitiesMode = "Confirm"
);
