/*
 * Opens an RMA against one serial-number record, found either by its id or, when no id is given,
 * by matching the trimmed serial text among the current tenant's records. If the text lookup is
 * ambiguous, it fails with a candidate report built by SerialCandidatesAsync. If no record is
 * found, it fails with SERIAL_NOT_FOUND. Otherwise it numbers the RMA from a count of the tenant's
 * RMAs and the business-calendar month, resolves the originating store, saves the request and
 * returns it with the item's names.
 */
using System.Globalization;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Commands;

/// <summary>
/// Creates an RMA on a serial — picked directly, or resolved by scanning its number.
/// </summary>
public class CreateRmaRequestCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    Common.Time.IBusinessCalendarProvider calendar,
    ILogger<CreateRmaRequestCommandHandler> logger)
    : IRequestHandler<CreateRmaRequestCommand, RmaRequestDto>
{
    /// <summary>
    /// Every query is filtered by the current tenant's id, so a serial, item or RMA of another
    /// tenant is treated as absent.
    /// </summary>
    public async Task<RmaRequestDto> Handle(CreateRmaRequestCommand request, CancellationToken ct)
    {
        logger.LogInformation("Creating RMA request for serial record {SerialNumberRecordId}",
            request.SerialNumberRecordId);

        SerialNumberRecord? serial;
        // The text lookup runs only when the id is Guid.Empty and the serial text is not blank. A
        // set id wins even when text is also supplied, and an empty id with blank text falls to
        // the id query with Guid.Empty.
        if (request.SerialNumberRecordId == Guid.Empty && !string.IsNullOrWhiteSpace(request.SerialNumber))
        {
            var number = request.SerialNumber.Trim();
            // Ordering by serial and then id keeps the at most 20 loaded rows stable, so repeated
            // scans report the same candidates. Any count above one is enough to flag ambiguity.
            var matches = await Services.SerialLookup.Matching(
                    db.SerialNumbers.Where(s => s.TenantId == tenant.TenantId), number)
                .OrderBy(s => s.SerialNumber)
                .ThenBy(s => s.Id)
                .Take(20)
                .ToListAsync(ct);

            // More than one unit carries the number: report the candidates instead of guessing.
            if (matches.Count > 1)
                throw new DomainException("SERIAL_AMBIGUOUS",
                    $"More than one item carries the serial number {number}.")
                {
                    Details = new { SerialNumber = number, Candidates = await SerialCandidatesAsync(matches, ct) }
                };

            // Reached with zero or one match; zero leaves serial null and leads to the not-found
            // error below.
            serial = matches.FirstOrDefault();
        }
        else
        {
            serial = await db.SerialNumbers
                .FirstOrDefaultAsync(s => s.Id == request.SerialNumberRecordId
                                          && s.TenantId == tenant.TenantId, ct);
        }
        if (serial == null)
            throw new DomainException("SERIAL_NOT_FOUND", "Serial number record not found.");

        // The item is read only for its names in the result; if it is missing, the DTO carries
        // empty names instead of failing.
        var item = await db.InventoryItems.AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == serial.InventoryItemId
                                      && i.TenantId == tenant.TenantId, ct);

        // The suffix is the tenant's RMA count plus one, zero-padded to four digits, after the
        // yyyyMM of the business date. With 41 existing RMAs the suffix is 0042. The count spans
        // all months, so the suffix does not restart each month.
        var nextSeq = await db.RmaRequests.CountAsync(r => r.TenantId == tenant.TenantId, ct);
        // The business calendar, not the server clock: business hours can cross
        // UTC midnight, and the RMA number carries this date.
        var today = (await calendar.GetAsync(ct)).Today();
        var rmaNumber = $"RMA-{today.ToString("yyyyMM", CultureInfo.InvariantCulture)}-{nextSeq + 1:D4}";

        // The store the RMA is raised at, resolved from the requested store and the
        // unit's own branch.
        var origin = await Inventory.Stores.StoreDirectory.ResolveAsync(
            db, tenant.TenantId, serial.BranchId, request.StoreId, ct);

        var rma = RmaRequest.Create(tenant.TenantId, rmaNumber,
            serial.Id, serial.InventoryItemId, origin,
            serial.SerialNumber, request.DefectDescription, tenant.UserId,
            request.CustomerReturnId);

        db.RmaRequests.Add(rma);
        // A single save persists the new request; the logged id and the returned DTO are read from
        // the entity after this save.
        await db.SaveChangesAsync(ct);

        logger.LogInformation("RMA request {RmaId} created with number {RmaNumber}", rma.Id, rmaNumber);
        return new RmaRequestDto(
            rma.Id, rma.RmaNumber, rma.SerialNumberRecordId, rma.InventoryItemId,
            item?.NameAr ?? string.Empty, item?.NameEn ?? string.Empty,
            rma.SerialNumber, rma.DefectDescription, rma.Status,
            rma.RepairNotes, rma.Resolution, rma.CustomerReturnId,
            rma.CreatedByUserId, rma.CreatedAt, rma.ApprovedAt, rma.CompletedAt, rma.StoreId);
    }

    /// <summary>
    /// The ambiguity report: which item and store each candidate unit sits with, and
    /// where it is.
    /// </summary>
    private async Task<List<RmaSerialCandidateDto>> SerialCandidatesAsync(
        List<SerialNumberRecord> matches, CancellationToken ct)
    {
        // Distinct ids mean each table is queried once, so three queries cover any number of
        // candidates.
        var itemIds = matches.Select(m => m.InventoryItemId).Distinct().ToList();
        var storeIds = matches.Select(m => m.StoreId).Distinct().ToList();
        var branchIds = matches.Select(m => m.BranchId).Distinct().ToList();

        var items = await db.InventoryItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .Select(i => new { i.Id, i.NameAr, i.NameEn })
            .ToDictionaryAsync(i => i.Id, ct);
        var stores = await db.Stores.AsNoTracking()
            .Where(st => storeIds.Contains(st.Id))
            .Select(st => new { st.Id, st.Name, IsMain = st.Id == st.BranchId })
            .ToDictionaryAsync(st => st.Id, ct);
        var branches = await db.Branches.AsNoTracking()
            .Where(b => branchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        // Candidates keep the order of matches. A lookup that misses gives empty names and a false
        // main flag instead of failing.
        return matches.Select(m => new RmaSerialCandidateDto(
            m.Id, m.SerialNumber, m.InventoryItemId,
            items.TryGetValue(m.InventoryItemId, out var i) ? i.NameAr : string.Empty,
            items.TryGetValue(m.InventoryItemId, out var ie) ? ie.NameEn : string.Empty,
            m.StoreId,
            stores.TryGetValue(m.StoreId, out var st) ? st.Name : string.Empty,
            stores.TryGetValue(m.StoreId, out var ist) && ist.IsMain,
            branches.GetValueOrDefault(m.BranchId) ?? string.Empty,
            m.Status)).ToList();
    }
}
