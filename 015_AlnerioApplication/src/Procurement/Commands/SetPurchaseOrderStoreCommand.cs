/*
 * Declares the request to assign a store to a purchase order and get back a PurchaseOrderDto, with
 * its required permission and feature, and a validator for both ids.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

public sealed partial record SetPurchaseOrderStoreCommand(Guid PurchaseOrderId, Guid StoreId)
    : IRequest<PurchaseOrderDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "procurement:manage";
    string IRequireFeature.RequiredFeature => "Procurement";
}

public sealed class SetPurchaseOrderStoreCommandValidator : AbstractValidator<SetPurchaseOrderStoreCommand>
{
    public SetPurchaseOrderStoreCommandValidator()
    {
        // FluentValidation's NotEmpty rejects a default Guid, so either id left unset fails
        // validation.
        RuleFor(x => x.PurchaseOrderId).NotEmpty();
        RuleFor(x => x.StoreId).NotEmpty();
    }
}
