/*
 * Defines the create, update and delete requests for a price list; create and update return a
 * PriceListDto and delete returns Unit, and each request carries its required permission and the
 * auditable marker.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Pricing;

public sealed record CreatePriceListCommand(
    string NameAr,
    string NameEn,
    IReadOnlyList<PriceListEntryRequest> Entries) : IRequest<PriceListDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Implemented explicitly, so the permission is readable only through IRequirePermission; being
    /// computed, it has no backing field and does not affect record equality.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:edit";
}

public sealed record UpdatePriceListCommand(
    Guid Id,
    string NameAr,
    string NameEn,
    IReadOnlyList<PriceListEntryRequest> Entries) : IRequest<PriceListDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "catalog:edit";
}

public sealed record DeletePriceListCommand(Guid Id) : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Deleting needs catalog:delete, a different permission from the catalog:edit that create and
    /// update share.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:delete";
}
