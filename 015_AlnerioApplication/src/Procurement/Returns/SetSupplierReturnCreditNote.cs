/*
 * Records a credit note's reference, date and credited amount on one supplier return and books any
 * resulting difference to the supplier ledger. The validator checks the command's fields, and the
 * handler then runs inside a single database transaction. The handler claims the return's row for
 * the current tenant, reloads it, and merges the request with the values already stored. It lets
 * the aggregate compute the difference, appends a ledger adjustment when that difference is
 * nonzero, and saves and commits together. The result is a fresh DTO read after the commit.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Procurement.Suppliers;
using Alnerio.Domain.Procurement.Aggregates;

namespace Alnerio.Application.Procurement.Returns;

/// <summary>
/// Records the disbursed credit note's figure on a supplier return. When the recorded
/// amount differs from the previous figure, the difference is booked to the supplier
/// ledger as its own adjustment.
/// </summary>
public sealed record SetSupplierReturnCreditNoteCommand(
    Guid SupplierReturnId,
    string? CreditNoteReference,
    DateTime? CreditNoteDate,
    decimal? CreditedAmount) : IRequest<SupplierReturnDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "procurement:manage";
    string IRequireFeature.RequiredFeature => "Procurement";
}

public sealed class SetSupplierReturnCreditNoteCommandValidator
    : AbstractValidator<SetSupplierReturnCreditNoteCommand>
{
    public SetSupplierReturnCreditNoteCommandValidator()
    {
        RuleFor(x => x.SupplierReturnId).NotEmpty();
        RuleFor(x => x.CreditNoteReference).MaximumLength(100);
        // A null amount skips this rule and passes, while zero is accepted.
        RuleFor(x => x.CreditedAmount).GreaterThanOrEqualTo(0).When(x => x.CreditedAmount.HasValue);
    }
}

public sealed class SetSupplierReturnCreditNoteCommandHandler
    : IRequestHandler<SetSupplierReturnCreditNoteCommand, SupplierReturnDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly ILogger<SetSupplierReturnCreditNoteCommandHandler> _logger;

    public SetSupplierReturnCreditNoteCommandHandler(
        ICurrentTenantService tenant, ITenantDbContext db, IBusinessCalendarProvider calendar,
        ILogger<SetSupplierReturnCreditNoteCommandHandler> logger)
        => (_tenant, _db, _calendar, _logger) = (tenant, db, calendar, logger);

    public async Task<SupplierReturnDto> Handle(SetSupplierReturnCreditNoteCommand request, CancellationToken ct)
    {
        // The calendar is fetched before the transaction opens and is later used for the ledger
        // timestamp and the reader's time zone.
        var calendar = await _calendar.GetAsync(ct);

        await using var transaction = await _db.Database.BeginTransactionAsync(ct);

        // This update writes Status back to itself, so no value changes, but it touches the row
        // inside the transaction before it is read. It returns the matched row count, so zero
        // means the id is missing or belongs to another tenant.
        var claimed = await _db.SupplierReturns
            .Where(r => r.Id == request.SupplierReturnId && r.TenantId == _tenant.TenantId)
            .ExecuteUpdateAsync(r => r.SetProperty(x => x.Status, x => x.Status), ct);
        if (claimed == 0) throw new NotFoundException(nameof(SupplierReturn), request.SupplierReturnId);

        // Filtering by id alone is enough here because the claim above already confirmed the
        // tenant.
        var sr = await _db.SupplierReturns.FirstAsync(r => r.Id == request.SupplierReturnId, ct);

        // A null or blank reference keeps the stored one instead of clearing it.
        var reference = string.IsNullOrWhiteSpace(request.CreditNoteReference)
            ? sr.CreditNoteReference
            : request.CreditNoteReference;
        // Any time of day is dropped and the result is marked UTC; a null date keeps the stored
        // date.
        var date = request.CreditNoteDate?.Date is { } d
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc)
            : sr.CreditNoteDate;

        var difference = sr.RecordCreditNote(reference, date, request.CreditedAmount);

        // A zero difference writes no ledger entry and skips the extra permission check.
        if (difference != 0)
        {
            if (!_tenant.HasPermission("suppliers:adjust_balance"))
            {
                throw new ForbiddenException(
                    "Permission 'suppliers:adjust_balance' is required to book a credit-note difference.");
            }

            await SupplierLedger.AppendAsync(
                _db, _tenant.TenantId, sr.SupplierId, sr.BranchId, _tenant.UserId, calendar.UtcNow(),
                [
                    new SupplierLedgerEntry(
                        Type: "Adjustment",
                        Amount: difference,
                        DocumentType: nameof(SupplierReturn),
                        DocumentId: sr.Id,
                        SupplierReference: sr.CreditNoteReference,
                        Notes: "فرق إشعار الخصم")
                ],
                ct);
        }

        // The return and any ledger entry are saved in one call, so committing makes both durable
        // or neither.
        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        _logger.LogInformation(
            "Credit note recorded on supplier return {Number}: credited {Credited}, difference {Difference} piasters",
            sr.Number, sr.CreditedAmount, difference);

        // The DTO is read back after the commit, using the tenant's IANA zone.
        return await SupplierReturnReader.ReadAsync(_db, _tenant.TenantId, calendar.IanaZoneId(), sr.Id, ct);
    }
}
