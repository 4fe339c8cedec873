using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Pricing;

/// <summary>List item for the price-list index screen.</summary>
public sealed record PriceListSummaryDto(
    Guid Id,
    string NameAr,
    string NameEn,
    int EntryCount,
    IReadOnlyList<PricingDepartmentRefDto> Departments);

/// <summary>One price-list row for the editor. Carries the base price at write plus
/// the current base price so the UI can flag "base price changed" sync drift.</summary>
public sealed record PriceListEntryDto(
    Guid ProductId,
    Guid? VariantId,
    Guid? ModifierId,
    decimal Price,
    decimal BasePriceAtWrite,
    decimal? CurrentBasePrice,
    bool IsActive,
    string ProductNameAr,
    string ProductNameEn,
    string? ItemNameAr,
    string? ItemNameEn);

/// <summary>A price list with its target departments and entries.</summary>
public sealed record PriceListDto(
    Guid Id,
    string NameAr,
    string NameEn,
    IReadOnlyList<PriceListEntryDto> Entries,
    IReadOnlyList<PricingDepartmentRefDto> Departments);

/// <summary>One override row on save.</summary>
public sealed record PriceListEntryRequest(
    Guid ProductId,
    Guid? VariantId,
    Guid? ModifierId,
    decimal Price);

/// <summary>List price lists with summary stats. Catalog view OR ticket-types manage.</summary>
public sealed record ListPriceListsQuery : IRequest<List<PriceListSummaryDto>>, IRequireAnyPermission, IRequirePermission
{
    /// <summary>
    /// This is implemented explicitly, so it stays off the record's public members and is reachable
    /// only through the interface.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:view";

    /// <summary>
    /// Any one of these permissions admits the request, so a holder of ticket-types manage can list
    /// price lists without catalog view. Keep the strings identical to the granted permission
    /// names, because nothing here checks them.
    /// </summary>
    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions => ["catalog:view", "settings:ticket_types_manage"];
}

/// <summary>Get one price list with entries. Requires the catalog:view permission.</summary>
public sealed record GetPriceListQuery(Guid Id) : IRequest<PriceListDto>, IRequirePermission
{
    /// <summary>
    /// Only catalog view is named here, unlike the listing query, which also accepts ticket-types
    /// manage.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:view";
}
