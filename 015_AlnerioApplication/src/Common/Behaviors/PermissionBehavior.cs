/*
 * Gates each permission-bearing request before its handler runs: the caller's permissions come
 * from the tenant service, and a failed check raises ForbiddenException, so the handler is never
 * reached.
 */
using Alnerio.Application.Common;
using Alnerio.Mediation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Common.Behaviors;

/// <summary>
/// Permission Behavior — automatic RBAC enforcement.
///
/// Reads the caller's permissions from ICurrentTenantService.
/// </summary>
public sealed class PermissionBehavior<TRequest, TResponse>
    : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequirePermission
{
    private readonly ICurrentTenantService _tenantService;

    public PermissionBehavior(ICurrentTenantService tenantService)
    {
        _tenantService = tenantService;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        var required = request.RequiredPermission;
        // A request that lists alternatives passes when the caller holds any one of them, and an
        // empty list refuses it; RequiredPermission then only names the permission in the error
        // message.
        var allowed = request is IRequireAnyPermission any
            ? any.AnyOfPermissions.Any(_tenantService.HasPermission)
            : _tenantService.HasPermission(required);

        if (!allowed)
            throw new ForbiddenException($"Permission '{required}' is required for this operation.");

        return await next(cancellationToken);
    }
}
