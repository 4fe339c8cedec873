using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

public record CreateBranchCommand(
    string Name,
    bool IsDefault
) : IRequest<BranchDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "branches:manage";
}

/// <summary>
/// Creates a <see cref="BranchEntity"/>. Tenant id is taken from
/// <see cref="ICurrentTenantService"/> and is never read from the command — the
/// caller cannot specify (let alone override) which tenant the branch belongs
/// to. At most one default branch is permitted per tenant.
/// </summary>
public class CreateBranchCommandHandler : IRequestHandler<CreateBranchCommand, BranchDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<CreateBranchCommandHandler> _logger;

    public CreateBranchCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<CreateBranchCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<BranchDto> Handle(CreateBranchCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Creating branch {BranchName} for tenant {TenantId}",
            request.Name,
            _tenant.TenantId);

        // Whitespace-only names pass the validator's NotEmpty for a non-empty string, so the
        // handler rejects them itself.
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new DomainException(
                "BRANCH_NAME_EMPTY",
                "Branch name cannot be empty.");
        }

        // Only a request for a default branch checks for an existing one; the check and the insert
        // are separate steps, so two concurrent requests could both pass it.
        if (request.IsDefault)
        {
            var existingDefault = await _db.Branches
                .AnyAsync(b => b.TenantId == _tenant.TenantId && b.IsDefault, ct);

            if (existingDefault)
            {
                throw new DomainException(
                    "DEFAULT_BRANCH_EXISTS",
                    "A default branch already exists.");
            }
        }

        // The branch id is read for the store before saving, so it must be set when the entity is
        // created.
        var branch = BranchEntity.Create(_tenant.TenantId, request.Name, request.IsDefault);

        _db.Branches.Add(branch);

        // Every branch owns at least one store it sells from, so the new one
        // gets its default store in the same save. The store is the main one,
        // and the only one this branch has for now.
        var store = Store.CreateMain(_tenant.TenantId, branch.Id, isActive: true);

        _db.Stores.Add(store);
        // Branch and store go in one save, so a failure leaves neither behind.
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Branch {BranchId} created successfully for tenant {TenantId}",
            branch.Id,
            _tenant.TenantId);

        // The fresh branch starts out active.
        return new BranchDto(branch.Id, request.Name, request.IsDefault, IsActive: true, ShiftScope: default);
    }
}
