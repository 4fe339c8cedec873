/*
 * Carries a supplier, branch, non-zero amount, optional cut-over date and notes, and yields a
 * SupplierBalanceDto; it declares the permission and feature it needs and is marked auditable,
 * while a FluentValidation validator checks field shape only.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Suppliers;

/// <summary>
/// Sets a supplier's opening balance for a branch — the cutover carry-forward.
/// Permission: <c>suppliers:adjust_balance</c>.
/// </summary>
public sealed record SetSupplierOpeningBalanceCommand(
    Guid SupplierId,
    Guid BranchId,
    decimal Amount,
    DateOnly? CutOverDate,
    string? Notes = null) : IRequest<SupplierBalanceDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "suppliers:adjust_balance";

    string IRequireFeature.RequiredFeature => "Procurement";
}

/// <summary>Edge validation only.</summary>
public sealed class SetSupplierOpeningBalanceCommandValidator
    : AbstractValidator<SetSupplierOpeningBalanceCommand>
{
    public SetSupplierOpeningBalanceCommandValidator()
    {
        // NotEmpty rejects Guid.Empty for both ids.
        RuleFor(x => x.SupplierId).NotEmpty();

        RuleFor(x => x.BranchId).NotEmpty();

        // Only zero is rejected, so negative and positive balances both pass.
        RuleFor(x => x.Amount).NotEqual(0m);

        // A null date passes; only a supplied date equal to DateOnly's default fails.
        RuleFor(x => x.CutOverDate)
            .NotEqual(default(DateOnly))
            .When(x => x.CutOverDate.HasValue);

        // Null notes pass, since the length check skips null.
        RuleFor(x => x.Notes)
            .MaximumLength(500);
    }
}
