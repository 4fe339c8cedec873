using System.Collections.Generic;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.Behaviour;

/// <summary>
/// Carries both a single required permission and an any-of list; how the two combine is decided by
/// the permission checks that read them.
/// </summary>
public record GetBusinessDaySettingsQuery : IRequest<BusinessDaySettingsDto>, IRequireAnyPermission, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "settings:manage";

    // Also satisfiable by the daily-quantities and catalog-edit permissions, so users without
    // settings:manage can still read the tenant's cutoff/time zone.
    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions =>
        new[] { "settings:manage", "pos:daily_quantities", "catalog:edit" };
}
