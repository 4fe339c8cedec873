/*
 * Request for a cash-movement CSV export with optional date bounds, declaring through
 * IRequirePermission the permission it needs.
 */
using Alnerio.Application.Common;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Export;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.Shifts.Entities;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Export;

public sealed record ExportCashMovementsQuery(DateOnly? From = null, DateOnly? To = null) : IRequest<CsvFileDto>, IRequirePermission {
    /// <summary>
    /// Explicit implementation, so the permission is reachable only through the interface.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:export";
}
