/*
 * Registers a new tenant together with its owner account in one catalog save. The handler rejects
 * an email that is already in use. It then stages four rows: a user, a tenant in Provisioning
 * status owned by that user, an Owner membership marked as the default tenant, and a Pending
 * provisioning job. All four are committed by a single SaveChangesAsync. The caller gets back the
 * new tenant id and the status text "provisioning". The validator checks required fields and the
 * password shape, and the handler does not repeat those checks.
 */
namespace Alnerio.Application.Identity.Commands;

using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Identity.Enums;
using Alnerio.Mediation;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

public record RegisterTenantCommand(
    string Name,
    string BaseCurrency,
    string DefaultLanguage,
    string OwnerEmail,
    string OwnerPassword,
    string OwnerFullName) : IRequest<RegisterResponse>, IAnonymousRequest, IAuditableCommand;

public record RegisterResponse(Guid TenantId, string Status);

public sealed class RegisterTenantCommandHandler
    : IRequestHandler<RegisterTenantCommand, RegisterResponse>
{
    private readonly IProvisioningDbContext catalogDb;
    private readonly IPasswordHasher passwordHasher;
    private readonly ILogger<RegisterTenantCommandHandler> logger;

    public RegisterTenantCommandHandler(
        IProvisioningDbContext catalogDb,
        IPasswordHasher passwordHasher,
        ILogger<RegisterTenantCommandHandler> logger)
    {
        this.catalogDb = catalogDb;
        this.passwordHasher = passwordHasher;
        this.logger = logger;
    }

    public async Task<RegisterResponse> Handle(RegisterTenantCommand request, CancellationToken ct)
    {
        var normalizedEmail = request.OwnerEmail.Trim().ToLowerInvariant();
        var emailExists = await catalogDb.Users
            .AnyAsync(u => u.Email == normalizedEmail, ct);

        // Throws before anything is staged, so a taken email writes nothing.
        if (emailExists)
            throw new DomainException("EMAIL_EXISTS", "Email is already registered.");

        // The ids are created here rather than on save because the tenant, membership and job rows
        // must reference them before SaveChangesAsync runs.
        var userId = Guid.NewGuid();
        var tenantId = Guid.NewGuid();
        // Only this hash goes onto the user entity; the plain password is not stored on any row.
        var passwordHash = this.passwordHasher.Hash(request.OwnerPassword);

        this.catalogDb.Users.Add(new UserIdentity
        {
            Id = userId,
            Email = normalizedEmail,
            FullName = request.OwnerFullName.Trim(),
            PasswordHash = passwordHash,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
        });

        // Name is trimmed, but BaseCurrency and DefaultLanguage are stored exactly as sent.
        this.catalogDb.Tenants.Add(new TenantRecord
        {
            Id = tenantId,
            Name = request.Name.Trim(),
            BaseCurrency = request.BaseCurrency,
            DefaultLanguage = request.DefaultLanguage,
            Status = TenantStatus.Provisioning,
            OwnerUserId = userId,
            CreatedAt = DateTime.UtcNow,
        });

        this.catalogDb.TenantUsers.Add(new TenantUser
        {
            UserId = userId,
            TenantId = tenantId,
            Role = TenantUserRole.Owner,
            IsDefaultTenant = true,
            CreatedAt = DateTime.UtcNow,
        });

        // This row is what makes provisioning "queued". The handler only records it with status
        // "Pending" and does no provisioning work itself.
        this.catalogDb.ProvisioningJobs.Add(new ProvisioningJob
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            Status = "Pending",
            RequestedAt = DateTime.UtcNow,
        });

        // All four added rows are saved in one SaveChangesAsync call, which EF Core runs as a
        // single transaction by default, so a failed save leaves none of them written.
        await this.catalogDb.SaveChangesAsync(ct);

        this.logger.LogInformation(
            "Tenant {TenantId} registered, provisioning queued",
            tenantId);

        return new RegisterResponse(tenantId, "provisioning");
    }
}

public class RegisterTenantCommandValidator
    : FluentValidation.AbstractValidator<RegisterTenantCommand>
{
    public RegisterTenantCommandValidator()
    {
        this.RuleFor(x => x.Name).NotEmpty().WithMessage("Tenant name is required.");
        this.RuleFor(x => x.OwnerEmail)
            .NotEmpty().WithMessage("Owner email is required.")
            .EmailAddress().WithMessage("A valid email address is required.");
        // For example, "password1" passes (9 characters, one digit), "password" fails the digit
        // rule, and "abc1234" fails the length rule at 7 characters.
        this.RuleFor(x => x.OwnerPassword)
            .NotEmpty().WithMessage("Owner password is required.")
            .MinimumLength(8).WithMessage("Password must be at least 8 characters.")
            .Matches(@"\d").WithMessage("Password must contain at least one digit.");
        this.RuleFor(x => x.OwnerFullName).NotEmpty().WithMessage("Owner full name is required.");
        this.RuleFor(x => x.BaseCurrency).NotEmpty().WithMessage("Base currency is required.");
        this.RuleFor(x => x.DefaultLanguage).NotEmpty().WithMessage("Default language is required.");
    }
}
