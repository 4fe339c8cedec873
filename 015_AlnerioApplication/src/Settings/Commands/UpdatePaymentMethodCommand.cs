/*
 * Updates one payment method belonging to the current tenant and returns it as a DTO. The command
 * carries the new values and asks for the "settings:manage" permission. The validator rejects an
 * empty id, empty names or names over 200 characters, and a negative sort order. The handler loads
 * the entity by id and tenant, applies the update, and saves. After saving, it passes the old
 * value of each changed field to the audit outcome.
 */
using FluentValidation;
using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.POS.Enums;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Settings.Commands;

public record UpdatePaymentMethodCommand(
    Guid Id,
    string Name,
    string NameAr,
    bool IsActive,
    int SortOrder,
    bool IsOnAccount = false,
    PaymentType? TenderType = null
) : IRequest<PaymentMethodDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// The permission is implemented explicitly, so it is reached only through IRequirePermission
    /// and is not a public property of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public class UpdatePaymentMethodCommandValidator : AbstractValidator<UpdatePaymentMethodCommand>
{
    public UpdatePaymentMethodCommandValidator()
    {
        RuleFor(x => x.Id)
            .NotEmpty()
            .WithMessage("Payment method ID is required.");

        RuleFor(x => x.Name)
            .NotEmpty()
            .WithMessage("Name is required.")
            .MaximumLength(200)
            .WithMessage("Name must not exceed 200 characters.");

        RuleFor(x => x.NameAr)
            .NotEmpty()
            .WithMessage("Arabic name is required.")
            .MaximumLength(200)
            .WithMessage("Arabic name must not exceed 200 characters.");

        RuleFor(x => x.SortOrder)
            .GreaterThanOrEqualTo(0)
            .WithMessage("Sort order must be zero or greater.");
    }
}

public class UpdatePaymentMethodCommandHandler : IRequestHandler<UpdatePaymentMethodCommand, PaymentMethodDto>
{
    private readonly ICurrentTenantService tenant;
    private readonly ITenantDbContext db;
    private readonly ILogger<UpdatePaymentMethodCommandHandler> logger;
    private readonly IAuditOutcome audit;

    public UpdatePaymentMethodCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<UpdatePaymentMethodCommandHandler> logger,
        IAuditOutcome audit)
    {
        this.tenant = tenant;
        this.db = db;
        this.logger = logger;
        this.audit = audit;
    }

    public async Task<PaymentMethodDto> Handle(UpdatePaymentMethodCommand request, CancellationToken ct)
    {
        logger.LogInformation(
            "Updating payment method {PaymentMethodId} for tenant {TenantId}",
            request.Id, tenant.TenantId);

        // Matching on TenantId as well as Id means an id that belongs to another tenant throws
        // NotFoundException, just as a missing id does.
        var entity = await db.PaymentMethods
            .FirstOrDefaultAsync(
                p => p.Id == request.Id && p.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(PaymentMethod), request.Id);

        // The old values are copied into a tuple before Update runs. The entity is changed in
        // place, so the later audit checks would otherwise compare the new values with themselves.
        var before = (entity.Name, entity.NameAr, entity.IsActive, entity.SortOrder, entity.TenderType);

        // Resolve gets the stored tender type along with the request's two tender inputs, so the
        // stored type can affect the result.
        entity.Update(request.Name, request.NameAr, request.IsActive, request.SortOrder,
            PaymentMethodTenderInput.Resolve(request.TenderType, request.IsOnAccount, entity.TenderType));

        await db.SaveChangesAsync(ct);

        logger.LogInformation(
            "Payment method {PaymentMethodId} updated", entity.Id);

        // Only fields whose value changed get an audit entry. For example, changing just the name
        // from "Cash" to "Cash USD" records only "name" with "Cash". These calls come after
        // SaveChangesAsync, so a failed save throws before any entry is recorded.
        if (before.Name != entity.Name) audit.Before("name", before.Name);
        if (before.NameAr != entity.NameAr) audit.Before("nameAr", before.NameAr);
        if (before.IsActive != entity.IsActive) audit.Before("isActive", before.IsActive);
        if (before.SortOrder != entity.SortOrder) audit.Before("sortOrder", before.SortOrder);
        if (before.TenderType != entity.TenderType) audit.Before("tenderType", before.TenderType);

        return PaymentMethodDto.From(entity);
    }
}
