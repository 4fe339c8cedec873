/*
 * Builds the current user's department list for the current tenant, marks each active department
 * as usable or gives the reason it is not, and picks the department to activate. Handle loads the
 * user's assigned department ids, the active departments, their screen selections, the tenant's
 * screen ids and, when needed, the enabled feature names. It then derives a reason for each row
 * and passes the rows, with the profile's last department, to ResolveActiveDepartmentId. Every
 * query filters by the tenant id from ICurrentTenantService and reads without change tracking.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Application.Settings.Services;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Settings.Enums;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Queries;

public class GetMyDepartmentsQueryHandler : IRequestHandler<GetMyDepartmentsQuery, MyDepartmentsDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILicenseEntitlements _entitlements;

    public GetMyDepartmentsQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILicenseEntitlements entitlements)
    {
        _tenant = tenant;
        _db = db;
        _entitlements = entitlements;
    }

    public async Task<MyDepartmentsDto> Handle(GetMyDepartmentsQuery request, CancellationToken ct)
    {
        var assigned = await UserDepartmentAccess.AllAssignedIdsAsync(_db, _tenant.TenantId, _tenant.UserId, ct);
        // IsRestricted decides from the assigned ids whether restriction applies at all; when it
        // does not, missingPermission stays null for every department.
        var isRestricted = UserDepartmentAccess.IsRestricted(assigned);

        var departments = await _db.Departments.AsNoTracking()
            .Where(d => d.TenantId == _tenant.TenantId && d.IsActive)
            .OrderBy(d => d.SortOrder).ThenBy(d => d.Id)
            .ToListAsync(ct);

        var assignedSet = new HashSet<Guid>(assigned);
        var selections = await ScreenSelectionsAsync(departments, ct);
        // ExistingScreenIdsAsync returns an empty set when no department uses EntityScreen mode,
        // and then defaultVisible is false for every row.
        var existingScreens = await ExistingScreenIdsAsync(departments, ct);

        // An entry mode that requires a feature is only usable when that feature is on: either
        // through the tenant's enabled feature flags or, failing that, through ILicenseEntitlements.
        var enabledFeatures = departments.Any(d => DepartmentUsability.RequirementsFor(d.EntryMode).Feature is not null)
            ? await EnabledFeatureNamesAsync(ct)
            : new HashSet<string>();

        // A feature counts as enabled when the tenant has an enabled flag with that name, matched
        // ignoring case, or when the license grants it.
        bool FeatureEnabled(string name) => enabledFeatures.Contains(name) || _entitlements.IsGranted(name);

        var dtos = departments.Select(d =>
        {
            // Departments with no screen rows are absent from the dictionary and get an empty
            // list, which stands for the default set.
            var screens = selections.TryGetValue(d.Id, out var s) ? s : new List<Guid>();

            // An empty list means "default set" — visible iff at least one such screen exists.
            var defaultVisible = screens.Count == 0
                ? existingScreens.Count > 0
                : screens.Any(existingScreens.Contains);

            // Restriction is checked here; entry-mode requirements are judged by DepartmentUsability.
            var missingPermission = isRestricted && !assignedSet.Contains(d.Id)
                ? "MISSING_PERMISSION"
                : null;
            // A missing assignment takes precedence over any entry-mode reason, and a null reason
            // makes the row usable.
            var reason = missingPermission
                ?? DepartmentUsability.UnusableReason(d.EntryMode, _tenant.HasPermission, FeatureEnabled, defaultVisible);

            return new MyDepartmentDto(
                d.Id,
                d.NameAr,
                d.NameEn,
                d.Color,
                d.Icon,
                d.TicketTypeId,
                d.EntryMode,
                screens,
                d.SortOrder,
                d.IsDefault,
                reason == null,
                reason,
                d.ConfirmUnsentBeforePay);
        }).ToList();

        var lastDepartmentId = await LastDepartmentIdAsync(ct);

        return new MyDepartmentsDto(dtos, ResolveActiveDepartmentId(dtos, lastDepartmentId), isRestricted);
    }

    /// <summary>
    /// Choose which department to activate after login — the user's persisted last selection
    /// wins, then the one marked IsDefault, then the first; null when nothing is usable.
    /// </summary>
    private static Guid? ResolveActiveDepartmentId(List<MyDepartmentDto> rows, Guid? lastDepartmentId)
    {
        var usable = rows.Where(r => r.IsUsable).ToList();
        // Example: with usable rows A (default) and B and a last id of B, the result is B; if B is
        // unusable, the result is A; with no match and no default, it is the first usable row. A
        // null last id never matches a row.
        return usable.FirstOrDefault(r => r.Id == lastDepartmentId)?.Id
            ?? usable.FirstOrDefault(r => r.IsDefault)?.Id
            ?? usable.FirstOrDefault()?.Id;
    }

    /// <summary>
    /// Yields null when the profile row is missing or holds no last department.
    /// </summary>
    private Task<Guid?> LastDepartmentIdAsync(CancellationToken ct) =>
        _db.UserProfiles.AsNoTracking()
            .Where(u => u.Id == _tenant.UserId && u.TenantId == _tenant.TenantId)
            .Select(u => u.LastDepartmentId)
            .FirstOrDefaultAsync(ct);

    private async Task<Dictionary<Guid, List<Guid>>> ScreenSelectionsAsync(
        List<Department> departments, CancellationToken ct)
    {
        var ids = departments.Select(d => d.Id).ToList();
        // Skips the database query when there are no active departments.
        if (ids.Count == 0)
            return new Dictionary<Guid, List<Guid>>();

        return (await _db.DepartmentEntityScreens.AsNoTracking()
                .Where(s => ids.Contains(s.DepartmentId))
                .ToListAsync(ct))
            .GroupBy(s => s.DepartmentId)
            .ToDictionary(g => g.Key, g => g.Select(s => s.EntityScreenId).ToList());
    }

    private async Task<HashSet<Guid>> ExistingScreenIdsAsync(
        List<Department> departments, CancellationToken ct)
    {
        if (!departments.Any(d => d.EntryMode == DepartmentEntryMode.EntityScreen))
            return [];

        return (await _db.EntityScreens.AsNoTracking()
            .Where(s => s.TenantId == _tenant.TenantId)
            .Select(s => s.Id)
            .ToListAsync(ct)).ToHashSet();
    }

    /// <summary>
    /// Called only when the entry mode of at least one department requires a feature; the set
    /// ignores case when matching names.
    /// </summary>
    private async Task<HashSet<string>> EnabledFeatureNamesAsync(CancellationToken ct) =>
        (await _db.FeatureFlags.AsNoTracking()
            .Where(f => f.TenantId == _tenant.TenantId && f.IsEnabled)
            .Select(f => f.FeatureName)
            .ToListAsync(ct))
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
