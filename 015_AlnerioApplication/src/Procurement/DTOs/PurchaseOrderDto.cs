namespace Alnerio.Application.Procurement.DTOs;

/// <summary>Full row for the Purchase Orders List screen.</summary>
public record PurchaseOrderDto(
    Guid           Id,
    string         PoNumber,
    Guid           SupplierId,
    string         SupplierNameAr,
    string         SupplierNameEn,
    Guid           BranchId,
    string         Status,        // stringified enum
    DateTime       OrderDate,
    DateTime?      ExpectedDeliveryDate,
    string         Notes,
    decimal        TotalAmount,
    DateTime       CreatedAt,
    List<PurchaseOrderLineDto> Lines,
    // Per-tenant Store scope. Back-filled from <c>BranchId → Branch.StoreId</c>
    // at migration time; older rows that pre-date the Store rollout return <c>Guid.Empty</c>.
    Guid           StoreId = default,
    string         StoreName = "");
