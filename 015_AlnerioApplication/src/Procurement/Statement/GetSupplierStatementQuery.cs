/*
 * Asks for one supplier's statement, with optional From and To days, a page defaulting to 1 and an
 * All flag, and requires the procurement:view permission and the Procurement feature.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Statement;

public sealed partial record GetSupplierStatementQuery(
    Guid SupplierId,
    DateOnly? From = null,
    DateOnly? To = null,
    int Page = 1,
    bool All = false) : IRequest<SupplierStatementDto>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// These are explicit interface members, so the strings are read only through the interfaces
    /// and are not public properties of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:view";
    string IRequireFeature.RequiredFeature => "Procurement";
}
