/*
 * Carries only the supplier id; its interfaces attach a required permission string and mark the
 * command as auditable.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Commands;

/// <summary>
/// Re-enables a suspended supplier. Requires procurement:manage.
/// </summary>
public record ActivateSupplierCommand(Guid SupplierId) : IRequest, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicit implementation keeps this string off the record's public members, so it can only be
    /// read through an IRequirePermission reference.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:manage";
}
