using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Shifts.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Shifts.Queries;

/// <summary>
/// Returns the day's shift-close summary for a branch and an optional date.
/// </summary>
public record GetShiftDaySummaryQuery(
        Guid? BranchId = null, DateOnly? Date = null)
    : IRequest<ShiftDaySummaryDto>, IRequirePermission
{
    /// <summary>
    /// Callers must hold this permission; the query carries no other access rule.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:view";
}
