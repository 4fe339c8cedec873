/*
 * Turns Department entities into DepartmentDto records. It loads related ticket-type names,
 * numerator names and linked entity screens in three batched, untracked queries instead of one set
 * per department, then joins them in memory. ProjectOneAsync wraps a single department in a list
 * and returns the one result.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Services;

public static class DepartmentProjection
{
    public static async Task<List<DepartmentDto>> ProjectAsync(
        ITenantDbContext db,
        Guid tenantId,
        List<Department> departments,
        CancellationToken ct)
    {
        // An empty input returns before any database query runs.
        if (departments.Count == 0)
            return new List<DepartmentDto>();

        var ids       = departments.Select(d => d.Id).ToList();
        // Distinct keeps the Contains list short when many departments share one ticket type.
        var typeIds   = departments.Select(d => d.TicketTypeId).Distinct().ToList();
        // Departments without a numerator are filtered out first, so the null-forgiving Value is
        // only read on set ids.
        var numberIds = departments.Where(d => d.TicketNumeratorId is not null)
                                   .Select(d => d.TicketNumeratorId!.Value)
                                   .Distinct().ToList();

        var types = await db.TicketTypes.AsNoTracking()
            .Where(t => typeIds.Contains(t.Id))
            .Select(t => new { t.Id, t.NameAr, t.NameEn, t.RequiresCustomer })
            .ToDictionaryAsync(t => t.Id, t => (t.NameAr, t.NameEn, t.RequiresCustomer), ct);

        var numerators = await db.TicketNumerators.AsNoTracking()
            .Where(n => numberIds.Contains(n.Id))
            .Select(n => new { n.Id, n.Name })
            .ToDictionaryAsync(n => n.Id, n => n.Name, ct);

        // The rows are loaded first, then turned into value tuples in memory for the
        // per-department matching below.
        var selections = (await db.DepartmentEntityScreens.AsNoTracking()
            .Where(s => ids.Contains(s.DepartmentId))
            .Select(s => new { s.DepartmentId, s.EntityScreenId })
            .ToListAsync(ct))
            .Select(s => (s.DepartmentId, s.EntityScreenId))
            .ToList();

        return departments.Select(d =>
        {
            // If no type row is found, tInfo stays default, so the names become empty strings and
            // RequiresCustomer is false.
            types.TryGetValue(d.TicketTypeId, out var tInfo);
            // Null when the department has no numerator or its id was not found.
            var numName = d.TicketNumeratorId is not null && numerators.TryGetValue(d.TicketNumeratorId.Value, out var n) ? n : null;

            // Screen ids come from scanning all loaded selections. A department with no links gets
            // an empty list.
            return new DepartmentDto(
                d.Id, d.NameAr, d.NameEn, d.Color, d.Icon,
                d.TicketTypeId, tInfo.NameAr ?? string.Empty, tInfo.NameEn ?? string.Empty, tInfo.RequiresCustomer,
                d.EntryMode,
                d.TicketNumeratorId, numName,
                selections.Where(s => s.DepartmentId == d.Id).Select(s => s.EntityScreenId).ToList(),
                d.SortOrder, d.IsDefault, d.IsActive, d.CreatedAt,
                d.ReceiptPrinterId,
                d.PriceListId,
                d.MenuId,
                d.ConfirmUnsentBeforePay);
        }).ToList();
    }

    /// <summary>
    /// ProjectAsync returns one DTO per input department, so index 0 exists for this one-item list.
    /// </summary>
    public static async Task<DepartmentDto> ProjectOneAsync(ITenantDbContext db, Guid tenantId, Department department, CancellationToken ct)
        => (await ProjectAsync(db, tenantId, new List<Department> { department }, ct))[0];
}
