/*
 * Declares the shapes for opening an RMA: a serial candidate row with its item and store, and a
 * command yielding an RmaRequestDto, marked auditable.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Commands;

public record RmaSerialCandidateDto(
    Guid Id,
    string SerialNumber,
    Guid InventoryItemId,
    string ItemNameAr,
    string ItemNameEn,
    Guid StoreId,
    string StoreName,
    bool StoreIsMain,
    string? BranchName,
    string Status);

public record CreateRmaRequestCommand(
    Guid SerialNumberRecordId,
    string DefectDescription,
    Guid? CustomerReturnId = null,
    Guid? StoreId = null,
    string? SerialNumber = null) : IRequest<RmaRequestDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicit implementation keeps the permission off the record's public surface and out of its
    /// generated equality and printing.
    /// </summary>
    string IRequirePermission.RequiredPermission => "rma:manage";
}
