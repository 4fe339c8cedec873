/*
 * Renames a branch within the caller's tenant, guarded by the branches:manage permission. The
 * validator rejects an empty Guid id and names that are empty or longer than 200 characters. The
 * handler looks the branch up by both id and the current tenant id, so another tenant's branch
 * produces NotFoundException rather than a permission error. It then applies the name through the
 * entity's Update method, saves, and returns a BranchDto built from the updated entity.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

public record UpdateBranchCommand(Guid Id, string Name) : IRequest<BranchDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicit interface implementation, so the permission string can be read only through
    /// IRequirePermission and is not a public member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "branches:manage";
}

public class UpdateBranchCommandHandler : IRequestHandler<UpdateBranchCommand, BranchDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<UpdateBranchCommandHandler> _logger;

    public UpdateBranchCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<UpdateBranchCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<BranchDto> Handle(UpdateBranchCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Updating branch {BranchId} for tenant {TenantId}", request.Id, _tenant.TenantId);

        var branch = await _db.Branches.FirstOrDefaultAsync(b => b.Id == request.Id && b.TenantId == _tenant.TenantId, ct);
        if (branch is null) throw new NotFoundException("Branch", request.Id);

        // Checked after the lookup, so a request with a blank name for a missing branch reports
        // not found rather than the empty-name domain error.
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new DomainException("BRANCH_NAME_EMPTY", "Branch name cannot be empty.");

        branch.Update(request.Name);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Branch {BranchId} updated successfully", request.Id);
        return BranchDto.From(branch);
    }
}

public class UpdateBranchCommandValidator : AbstractValidator<UpdateBranchCommand>
{
    public UpdateBranchCommandValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty().WithMessage("Branch ID is required.");
        RuleFor(x => x.Name)
            .NotEmpty().WithMessage("Branch name is required.")
            .MaximumLength(200).WithMessage("Branch name must not exceed 200 characters.");
    }
}
