using Alnerio.Domain.Settings.Enums;

namespace Alnerio.Application.Settings.DTOs;

/// <summary>
/// طبقة البرزنتيشن لطلبات الـAPI — يحوي أسماء النوع والمُرقِّم ليعرضها
/// الـReact دون طلبات إضافية. EntryMode يأتي من النوع المرتبط.
/// </summary>
public record DepartmentDto(
    Guid Id,
    string NameAr,
    string NameEn,
    string Color,
    string Icon,
    Guid TicketTypeId,
    string TicketTypeNameAr,
    string TicketTypeNameEn,
    bool TicketTypeRequiresCustomer,
    DepartmentEntryMode EntryMode,
    Guid? TicketNumeratorId,
    string TicketNumeratorName,
    IReadOnlyList<Guid> EntityScreenIds,
    int SortOrder,
    bool IsDefault,
    bool IsActive,
    DateTime CreatedAt,
    Guid? ReceiptPrinterId = null,
    Guid? PriceListId = null,
    Guid? MenuId = null,
    bool? ConfirmUnsentBeforePay = null);
