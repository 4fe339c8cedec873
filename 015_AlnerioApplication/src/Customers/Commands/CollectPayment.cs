using Microsoft.EntityFrameworkCore;
using FluentValidation;
using Alnerio.Application.Customers.DTOs;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Shifts;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS;
using Alnerio.Domain.POS.Enums;
using Alnerio.Domain.Settings.Entities;

namespace Alnerio.Application.Customers.Commands;

/// <summary>
/// CQRS Request to collect a debt payment from a credit customer.
/// </summary>
/// <param name="CustomerId">Target customer ID.</param>
/// <param name="Amount">Positive amount to decrement from balance.</param>
/// <param name="PaymentMethodId">Payment vehicle used (Cashbox, Wallet).</param>
/// <param name="BranchId">Branch context to log against.</param>
/// <param name="ShiftId">Open shift ID for liquidity tracking.</param>
/// <param name="Notes">Collector notes.</param>
public record CollectPaymentCommand(
    Guid    CustomerId,
    long    Amount,
    Guid    PaymentMethodId,
    Guid    BranchId,
    Guid?   ShiftId,
    string  Notes,
    Guid?   DrawerTerminalId = null) : IRequest<CustomerDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "customers:collect_payment";
}

/// <summary>
/// CQRS Handler executing the collect payment command.
/// </summary>
public class CollectPaymentCommandHandler(
    ICurrentTenantService                          tenant,
    ITenantDbContext                               db,
    ILogger<CollectPaymentCommandHandler>          logger)
    : IRequestHandler<CollectPaymentCommand, CustomerDto>
{
    public async Task<CustomerDto> Handle(
        CollectPaymentCommand request, CancellationToken ct)
    {
        // Untracked existence check so an unknown customer fails before drawer resolution and
        // before any transaction is opened.
        if (!await db.Customers.AsNoTracking().AnyAsync(c => c.Id == request.CustomerId, ct))
            throw new NotFoundException("Customer", request.CustomerId);

        // Fail fast on an unknown tender before any money-rail write.
        var paymentMethod = await db.PaymentMethods
            .AsNoTracking()
            .FirstOrDefaultAsync(pm => pm.Id == request.PaymentMethodId, ct)
            ?? throw new NotFoundException(
                nameof(PaymentMethod), request.PaymentMethodId);

        // A debt collection never grows AR.
        if (paymentMethod.TenderType == PaymentType.Credit)
        {
            throw new DomainException(
                "COLLECTION_ON_ACCOUNT_NOT_ALLOWED",
                "A debt cannot be collected on account; choose a method " +
                "that moves money.");
        }

        // Resolves the drawer for this branch and optional terminal; its ShiftId, not
        // request.ShiftId, decides which shift receives the money.
        var drawer = await ShiftDrawers.ResolveForMoneyAsync(
            db, tenant, request.BranchId, request.DrawerTerminalId, ct);
        Guid? shiftId = drawer.ShiftId;

        // A cash collection lands in the drawer, so it needs a shift; a
        // wallet/card collection needs none.
        if (shiftId is null && PaymentMethodTender.IsCash(paymentMethod))
        {
            // Only cash is refused without a shift; non-cash tenders proceed with a null shiftId.
            throw new DomainException(
                "COLLECTION_CASH_REQUIRES_SHIFT",
                "A cash collection goes into the drawer, so a shift must " +
                "be open to take it.");
        }

        // Shift pin, customer reload and ledger write share one database transaction so a shift
        // closing midway cannot leave money recorded against it.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Must run inside the transaction and before the balance change, so the shift is held open
        // until commit.
        await ShiftPayments.PinOpenShiftAsync(db, shiftId, ct);

        // Reloaded with tracking inside the transaction so the balance is read and modified under
        // the same transaction as the shift pin.
        var customer = await db.Customers
            .FirstOrDefaultAsync(c => c.Id == request.CustomerId, ct)
            ?? throw new NotFoundException("Customer", request.CustomerId);

        var tx_ = customer.CollectPayment(
            amount:          request.Amount,
            paymentMethodId: request.PaymentMethodId,
            branchId:        request.BranchId,
            userId:          tenant.UserId,
            shiftId:         shiftId,
            notes:           request.Notes);

        db.CustomerTransactions.Add(tx_);
        await db.SaveChangesAsync(ct);
        // Disposing the transaction without this commit rolls back the pin and the ledger entry,
        // e.g. when the domain method throws.
        await tx.CommitAsync(ct);

        logger.LogInformation(
            "Collected payment {Amount} from customer {CustomerId}",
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
/// Validator ensuring positive payment amounts and payment channel.
/// </summary>
public class CollectPaymentCommandValidator : AbstractValidator<CollectPaymentCommand>
{
    public CollectPaymentCommandValidator()
    {
        RuleFor(x => x.CustomerId).NotEmpty()
            .WithMessage("Customer ID is required.");
        RuleFor(x => x.PaymentMethodId).NotEmpty()
            .WithMessage("Payment method is required.");
        RuleFor(x => x.BranchId).NotEmpty()
            .WithMessage("Branch ID is required.");
        // Only positive amounts; a collection always lowers the balance, unlike a signed
        // adjustment. Notes and ShiftId are not validated here.
        RuleFor(x => x.Amount).GreaterThan(0)
            .WithMessage("Amount must be greater than zero.");
    }
}
