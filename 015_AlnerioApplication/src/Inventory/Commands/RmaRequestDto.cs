namespace Alnerio.Application.Inventory.Commands;

/// <summary>
/// Wire DTO for the RmaRequest resource exposed to API consumers.
///
/// <para>
/// Exposes the item names (Arabic and English) alongside the raw
/// identifiers.
/// </para>
/// </summary>
public record RmaRequestDto(
    Guid Id,
    string RmaNumber,
    Guid SerialNumberRecordId,
    Guid InventoryItemId,
    string? ItemNameAr,
    string? ItemNameEn,
    string? SerialNumber,
    string DefectDescription,
    string Status,
    string? RepairNotes,
    string? Resolution,
    Guid? CustomerReturnId,
    Guid CreatedByUserId,
    DateTime CreatedAt,
    DateTime? ApprovedAt,
    DateTime? CompletedAt,
    Guid StoreId = default);
