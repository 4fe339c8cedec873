/*
 * Answers the current-user query by combining two reads into a UserDto. It first reads the
 * caller's profile from the tenant database, and then reads the email from the catalog user
 * record. Neither read tracks entities. A missing profile raises NotFoundException, and a missing
 * catalog email becomes an empty string.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Queries;

public record GetCurrentUserQuery : IRequest<UserDto> { }

public class GetCurrentUserQueryHandler : IRequestHandler<GetCurrentUserQuery, UserDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ICatalogDbContext _catalogDb;
    private readonly ILogger<GetCurrentUserQueryHandler> _logger;

    public GetCurrentUserQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ICatalogDbContext catalogDb,
        ILogger<GetCurrentUserQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _catalogDb = catalogDb;
        _logger = logger;
    }

    public async Task<UserDto> Handle(GetCurrentUserQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Getting current user {UserId}", _tenant.UserId);

        // The filter matches on both user id and tenant id, so a profile is found only if it
        // belongs to the current tenant, even when the user id matches.
        var user = await _db.UserProfiles
            .AsNoTracking()
            .Where(u => u.Id == _tenant.UserId && u.TenantId == _tenant.TenantId)
            .FirstOrDefaultAsync(ct);

        // This check runs before the catalog lookup, so an unknown profile never causes the second
        // query.
        if (user is null)
            throw new NotFoundException("User", "current");

        // Email lives on the catalog-side user identity, not the tenant-side
        // profile, so it is looked up separately and stitched onto the DTO.
        var email = await _catalogDb.Users
            .AsNoTracking()
            .Where(u => u.Id == _tenant.UserId)
            .Select(u => u.Email)
            .FirstOrDefaultAsync(ct) ?? string.Empty;

        return new UserDto(
            user.Id,
            email,
            user.FullName,
            user.IsActive,
            user.BranchId);
    }
}
