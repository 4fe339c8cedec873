/*
 * Creates a payment method for the current tenant: the handler resolves the tender type, builds
 * the entity, saves it and returns it as a DTO. The tender resolver is a static helper that also
 * takes an existing type, so it can serve callers that already hold one; this handler passes none.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Settings.Commands;

public record CreatePaymentMethodCommand(
    string Name,
    string NameAr,
    int SortOrder,
    bool IsOnAccount = false,
    Domain.POS.Enums.PaymentType? TenderType = null)
    : IRequest<PaymentMethodDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicitly implemented, so the permission is read only through IRequirePermission and is not
    /// a public member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}

internal static class PaymentMethodTenderInput
{
    /// <summary>
    /// An explicit tender type wins; otherwise on-account forces Credit, and a non-Credit current
    /// type is kept, else Cash. Example: null, false, Credit gives Cash, since Credit is kept only
    /// when the on-account flag asks for it.
    /// </summary>
    public static Domain.POS.Enums.PaymentType Resolve(
        Domain.POS.Enums.PaymentType? tenderType, bool isOnAccount, Domain.POS.Enums.PaymentType? current)
        => tenderType
           ?? (isOnAccount
               ? Domain.POS.Enums.PaymentType.Credit
               : current is { } currentType && currentType != Domain.POS.Enums.PaymentType.Credit
                   ? currentType
                   : Domain.POS.Enums.PaymentType.Cash);
}

public class CreatePaymentMethodCommandHandler
    : IRequestHandler<CreatePaymentMethodCommand, PaymentMethodDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<CreatePaymentMethodCommandHandler> _logger;

    public CreatePaymentMethodCommandHandler(
        ICurrentTenantService tenant, ITenantDbContext db,
        ILogger<CreatePaymentMethodCommandHandler> logger)
    {
        _tenant = tenant; _db = db; _logger = logger;
    }

    public async Task<PaymentMethodDto> Handle(CreatePaymentMethodCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Creating payment method {Name} for tenant {TenantId}", request.Name, _tenant.TenantId);

        var paymentMethod = PaymentMethod.Create(_tenant.TenantId, request.Name, request.NameAr, request.SortOrder,
            PaymentMethodTenderInput.Resolve(request.TenderType, request.IsOnAccount, null));

        _db.PaymentMethods.Add(paymentMethod);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Payment method {PaymentMethodId} created", paymentMethod.Id);
        return PaymentMethodDto.From(paymentMethod);
    }
}
