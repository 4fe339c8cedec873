/*
 * Positional records define the request bodies for updating payment methods, ticket types and
 * departments, and for reordering departments. They hold data only and do no validation.
 */
using Alnerio.Domain.POS.Enums;
using Alnerio.Domain.Settings.Enums;

namespace Alnerio.Api.Endpoints;

// Request records for ticket builder endpoints

public record UpdatePaymentMethodRequest(
    string Name,
    string NameAr,
    bool IsActive,
    int SortOrder,
    bool IsOnAccount = false,
    PaymentType? TenderType = null);

/// <summary>
/// The trailing parameters have defaults, so callers may omit the numerator and required-entity
/// fields and get false or null.
/// </summary>
public record UpdateTicketTypeRequest(
    string NameAr,
    string NameEn,
    string Color,
    string Icon,
    ScheduledAtMode ScheduledAtMode,
    bool RequiresCustomer,
    bool RequiresAddress,
    int SortOrder,
    Guid? DefaultPrintTemplateId,
    bool TicketNumeratorIdProvided = false,
    Guid? TicketNumeratorId = null,
    IReadOnlyList<Guid>? RequiredEntityTypeIds = null,
    string? RequiredEntitiesMode = null);

public record UpdateDepartmentRequest(
    string NameAr,
    string NameEn,
    string Color,
    string Icon,
    Guid TicketTypeId,
    DepartmentEntryMode EntryMode,
    Guid? TicketNumeratorId,
    IReadOnlyList<Guid> EntityScreenIds,
    int SortOrder);

/// <summary>
/// Record equality compares OrderedIds by list reference, not by its contents.
/// </summary>
public record ReorderDepartmentsRequest(IReadOnlyList<Guid> OrderedIds);
