/*
 * Mediator requests for listing, reading, creating and updating menus, answered with MenuDto or a
 * list of MenuSummaryDto. Each states its permission through an explicitly implemented interface
 * member, so it is reachable only through that interface. The two commands are also tagged as
 * auditable.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Pricing;

// ---------------------------------------------------------------------------
// Menus (browse + create/update + GetMenu)
// ---------------------------------------------------------------------------

public sealed record ListMenusQuery : IRequest<List<MenuSummaryDto>>, IRequireAnyPermission, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "catalog:view";

    /// <summary>
    /// Declared alongside the single catalog:view permission, this list also admits the ticket-type
    /// settings permission for listing menus.
    /// </summary>
    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions =>
        ["catalog:view", "settings:ticket_types_manage"];
}

public sealed record GetMenuQuery(Guid Id) : IRequest<MenuDto>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "catalog:view";
}

public sealed record CreateMenuCommand(
    string NameAr,
    string NameEn,
    IReadOnlyList<Guid> CategoryIds,
    IReadOnlyList<Guid> ProductIds) : IRequest<MenuDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "catalog:edit";
}

/// <summary>
/// Same fields as the create command, plus the Id of the menu to change.
/// </summary>
public sealed record UpdateMenuCommand(
    Guid Id,
    string NameAr,
    string NameEn,
    IReadOnlyList<Guid> CategoryIds,
    IReadOnlyList<Guid> ProductIds) : IRequest<MenuDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "catalog:edit";
}
