/*
 * Request to delete one payment method by id, gated on the settings:manage permission and marked
 * as auditable.
 */
using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;


namespace Alnerio.Application.Settings.Commands;

public record DeletePaymentMethodCommand(
    Guid Id
) : IRequest, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}
