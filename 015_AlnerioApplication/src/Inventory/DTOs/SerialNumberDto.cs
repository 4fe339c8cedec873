namespace Alnerio.Application.Inventory.DTOs;

/// <summary>
/// العنصر المسلسل
/// </summary>
public record SerialNumberDto(
    Guid Id,
    string SerialNumber,
    string Status,
    DateTime CreatedAt,
    Guid? StoreId = null,
    string? StoreName = null);
