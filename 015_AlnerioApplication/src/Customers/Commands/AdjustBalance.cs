using Microsoft.EntityFrameworkCore;
using FluentValidation;
using Alnerio.Application.Customers.DTOs;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;

namespace Alnerio.Application.Customers.Commands;

/// <summary>
/// CQRS Request to manually adjust a customer's balance.
///   Positive amount increases what the customer owes; negative decreases it.
/// </summary>
public record AdjustBalanceCommand(
    Guid     CustomerId,
    long     Amount,
    string   Notes,
    Guid     BranchId) : IRequest<CustomerDto>, IRequirePermission, IAuditableCommand
{
    // Manual balance corrections need dedicated authority (finance),
    // not generic store-management rights.
    string IRequirePermission.RequiredPermission => "customers:adjust_balance";
}

/// <summary>
/// CQRS Handler executing the adjust balance command.
/// </summary>
public class AdjustBalanceCommandHandler(
    ICurrentTenantService                          tenant,
    ITenantDbContext                               db,
    ILogger<AdjustBalanceCommandHandler>           logger)
    : IRequestHandler<AdjustBalanceCommand, CustomerDto>
{
    public async Task<CustomerDto> Handle(
        AdjustBalanceCommand request, CancellationToken ct)
    {
        var customer = await db.Customers
            .FirstOrDefaultAsync(c => c.Id == request.CustomerId, ct)
            ?? throw new NotFoundException("Customer", request.CustomerId);

        // The domain method applies the signed delta and returns the ledger entry; nothing is
        // persisted until SaveChanges below.
        var tx = customer.AdjustBalance(
            amount:       request.Amount,
            notes:        request.Notes,
            userId:       tenant.UserId,
            branchId:     request.BranchId);

        // The balance change and its transaction row are saved together in one SaveChanges, so the
        // ledger never disagrees with CurrentBalance.
        db.CustomerTransactions.Add(tx);
        await db.SaveChangesAsync(ct);

        logger.LogInformation(
            "Adjusted balance by {Amount} for customer {CustomerId}",
            request.Amount, customer.Id);

        return new CustomerDto(
            customer.Id,
            customer.Name,
            customer.Phone,
            customer.Address,
            customer.Notes,
            customer.Tags,
            customer.CurrentBalance,
            customer.IsActive,
            customer.CreatedAt,
            customer.UpdatedAt);
    }
}

/// <summary>
/// Validator ensuring the adjustment has a reason and is a valid non-zero delta.
/// </summary>
public class AdjustBalanceCommandValidator : AbstractValidator<AdjustBalanceCommand>
{
    public AdjustBalanceCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, so an unset id fails here rather than as
        // NotFound.
        RuleFor(x => x.CustomerId).NotEmpty()
            .WithMessage("Customer ID is required.");
        RuleFor(x => x.BranchId).NotEmpty()
            .WithMessage("Branch ID is required.");
        // Zero is rejected because an adjustment must change the balance; the sign chooses
        // direction, e.g. -500 reduces debt by 500.
        RuleFor(x => x.Amount).NotEqual(0)
            .WithMessage("Amount must not be zero.");
        // A manual correction has no payment trail, so the note is its only recorded reason.
        RuleFor(x => x.Notes).NotEmpty()
            .WithMessage("Notes are required for an adjustment.");
    }
}
