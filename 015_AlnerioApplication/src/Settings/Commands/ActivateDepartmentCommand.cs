/*
 * A request that carries only an entity Guid, returns Unit, names the permission it needs and is
 * marked auditable.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.Commands;

/// <summary>تفعيل نوع الطلب</summary>
public record ActivateDepartmentCommand(Guid Id) : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicit implementation, so this value is reachable only through an IRequirePermission
    /// reference.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}
