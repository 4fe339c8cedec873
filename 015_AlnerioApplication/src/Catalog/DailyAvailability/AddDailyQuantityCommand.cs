/*
 * Defines two commands that change a product's daily quantity, one adding an amount and one
 * setting the remaining amount. Each command has its own validator. Both handlers delegate to one
 * shared DailyQuantityAdjuster.AdjustAsync call and differ only in the mode string and the amount
 * they pass. BranchId and IdempotencyKey are forwarded unchanged.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.DailyAvailability;

public sealed record AddDailyQuantityCommand(
    Guid ProductId,
    decimal Quantity,
    Guid? BranchId = null,
    string? IdempotencyKey = null) : IRequest<DailyAvailabilityRowDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// These are explicit interface members, so they are not public properties of the record.
    /// SetDailyQuantityCommand returns the same two strings.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:daily_quantities";
    string IRequireFeature.RequiredFeature => "DailyAvailability";
}

public sealed record SetDailyQuantityCommand(
    Guid ProductId,
    decimal Remaining,
    Guid? BranchId = null,
    string? IdempotencyKey = null) : IRequest<DailyAvailabilityRowDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "pos:daily_quantities";
    string IRequireFeature.RequiredFeature => "DailyAvailability";
}

public sealed class AddDailyQuantityCommandValidator : AbstractValidator<AddDailyQuantityCommand>
{
    public AddDailyQuantityCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty();
        // An added amount must be strictly positive: 5 passes, while 0 and -2 fail.
        RuleFor(x => x.Quantity).GreaterThan(0m);
        // FluentValidation's MaximumLength passes a null value, so the key stays optional and is
        // capped at 100 characters only when supplied.
        RuleFor(x => x.IdempotencyKey).MaximumLength(100);
    }
}

public sealed class SetDailyQuantityCommandValidator : AbstractValidator<SetDailyQuantityCommand>
{
    public SetDailyQuantityCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty();
        // Unlike Add, zero is valid here, so the remaining amount can be set to none: 0 passes and
        // -1 fails.
        RuleFor(x => x.Remaining).GreaterThanOrEqualTo(0m);
        RuleFor(x => x.IdempotencyKey).MaximumLength(100);
    }
}

public sealed class AddDailyQuantityCommandHandler : IRequestHandler<AddDailyQuantityCommand, DailyAvailabilityRowDto>
{
    private readonly DailyQuantityAdjuster adjuster;
    public AddDailyQuantityCommandHandler(DailyQuantityAdjuster adjuster) => this.adjuster = adjuster;

    /// <summary>
    /// Forwards Quantity with mode "Add".
    /// </summary>
    public Task<DailyAvailabilityRowDto> Handle(AddDailyQuantityCommand request, CancellationToken ct) =>
        adjuster.AdjustAsync(request.ProductId, request.BranchId, "Add", request.Quantity, request.IdempotencyKey, ct);
}

public sealed class SetDailyQuantityCommandHandler : IRequestHandler<SetDailyQuantityCommand, DailyAvailabilityRowDto>
{
    private readonly DailyQuantityAdjuster adjuster;
    public SetDailyQuantityCommandHandler(DailyQuantityAdjuster adjuster) => this.adjuster = adjuster;

    /// <summary>
    /// Forwards Remaining with mode "Set". The target value goes through the same adjuster
    /// parameter that the Add handler uses for its increment.
    /// </summary>
    public Task<DailyAvailabilityRowDto> Handle(SetDailyQuantityCommand request, CancellationToken ct) =>
        adjuster.AdjustAsync(request.ProductId, request.BranchId, "Set", request.Remaining, request.IdempotencyKey, ct);
}
