/*
 * A request for the caller's departments, answered with a MyDepartmentsDto and naming
 * pos:create_ticket as its required permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.Queries;

/// <summary>
/// The caller's departments.
/// </summary>
public record GetMyDepartmentsQuery
    : IRequest<MyDepartmentsDto>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}
