/*
 * Defines the request for a CSV export of shifts, carrying an optional From/To date range and
 * requiring the reports:export permission.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Export;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Export;

/// <summary>Downloads shifts in range as CSV (parity).</summary>
public sealed partial record ExportShiftsQuery(DateOnly? From = null, DateOnly? To = null) : IRequest<CsvFileDto>, IRequirePermission
{
    /// <summary>
    /// Explicit implementation, so the permission is only reachable through IRequirePermission, not
    /// as a public property.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:export";
}
