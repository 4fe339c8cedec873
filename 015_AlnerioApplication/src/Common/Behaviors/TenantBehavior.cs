using FluentValidation;
using Alnerio.Mediation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Common.Behaviors;

/// <summary>
/// Tenant Behavior
/// Validates tenant context for all mediated requests (except anonymous ones)
/// </summary>
public sealed class TenantBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
{
    private readonly ICurrentTenantService _tenantService;

    public TenantBehavior(ICurrentTenantService tenantService)
    {
        _tenantService = tenantService;
    }

    public async Task<TResponse> Handle(
        TRequest request,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // Skip tenant validation for anonymous requests
        if (request is IAnonymousRequest)
        {
            return await next(cancellationToken);
        }

        // Validate tenant context
        if (_tenantService.TenantId == Guid.Empty)
        {
            throw new ForbiddenException(
                "Tenant context is not established. Authentication is required.");
        }

        // A tenant alone is not enough; every non-anonymous request needs a user too.
        if (_tenantService.UserId == Guid.Empty)
        {
            throw new ForbiddenException(
                "User context is not established. Authentication is required.");
        }

        // Tenant context is valid - proceed with handler execution
        return await next(cancellationToken);
    }
}
