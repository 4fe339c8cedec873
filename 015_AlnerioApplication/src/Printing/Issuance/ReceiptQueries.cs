/*
 * Loads receipt issuances and maps them to DTOs carrying their print jobs and resolved user,
 * terminal and document names. Both public methods fetch untracked issuance rows and pass them to
 * one private mapper. The mapper runs one query per related table for the whole batch, then joins
 * the results in memory by id.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Issuance;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>Shared query builders for the ADR-0024 admin read surface — used by per-ticket history and the issuance detail so both expose the same evidence.</summary>
public static class ReceiptQueries
{
    /// <summary>A ticket's issuances oldest-first, each with its jobs and display names resolved in batched queries.</summary>
    public static async Task<List<ReceiptIssuanceDto>> ForTicketAsync(ITenantDbContext db, Guid ticketId, CancellationToken ct)
    {
        // Ordering by creation time here fixes the order of the returned DTOs, because the mapper
        // keeps row order.
        var rows = await db.ReceiptIssuances.AsNoTracking().Where(i => i.TicketId == ticketId)
            .OrderBy(i => i.CreatedAt).ToListAsync(ct);
        return await MapAsync(db, rows, ct);
    }

    public static async Task<ReceiptIssuanceDto> IssuanceDtoAsync(ITenantDbContext db, Guid issuanceId, CancellationToken ct)
    {
        // FirstAsync throws if no issuance has this id, so callers get an exception rather than
        // null.
        var issuance = await db.ReceiptIssuances.AsNoTracking().FirstAsync(i => i.Id == issuanceId, ct);
        // Indexing [0] holds because the mapper returns exactly one DTO per input row.
        return (await MapAsync(db, new List<ReceiptIssuance> { issuance }, ct))[0];
    }

    /// <summary>
    /// An empty row list still runs every lookup query, each with an empty id list, and returns an
    /// empty list.
    /// </summary>
    private static async Task<List<ReceiptIssuanceDto>> MapAsync(ITenantDbContext db, List<ReceiptIssuance> rows, CancellationToken ct)
    {
        var ids = rows.Select(r => r.Id).ToList();
        // Jobs come back oldest-first across all issuances, and each issuance's slice keeps that
        // order. Flags such as superseded and late success are true exactly when the matching
        // timestamp is set.
        var jobs = await db.PrintJobs.AsNoTracking().Where(j => j.IssuanceId != null && ids.Contains(j.IssuanceId.Value))
            .OrderBy(j => j.CreatedAt)
            .Select(j => new { IssuanceId = j.IssuanceId!.Value, Dto = new ReceiptJobDto(j.Id, j.PrinterId, j.Printer != null ? j.Printer.DisplayNameAr : null,
                j.Status, j.DeliveryUncertain, j.SupersededAt != null, j.CopyNumber, j.OpensDrawer, j.DrawerKickSentAt != null,
                j.AttemptCount, j.DispatchGeneration, j.ErrorMessage, j.CreatedAt, j.CompletedAt, j.LateSuccessAt != null) })
            .ToListAsync(ct);

        var users = rows.Select(r => r.UserId).Distinct().ToList();
        // The ids are made distinct first, so the dictionary never sees a duplicate key. A user
        // with no profile gets a null name.
        var userNames = await db.UserProfiles.AsNoTracking().Where(u => users.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.FullName, ct);
        // Rows without a terminal are skipped here, and their terminal name stays null.
        var tills = rows.Where(r => r.TerminalId.HasValue).Select(r => r.TerminalId!.Value).Distinct().ToList();
        var tillNames = await db.Terminals.AsNoTracking().Where(t => tills.Contains(t.Id)).ToDictionaryAsync(t => t.Id, t => t.Name, ct);
        var docs = rows.Where(r => r.DocumentId.HasValue).Select(r => r.DocumentId!.Value).Distinct().ToList();
        var docNames = await db.PrintDocuments.AsNoTracking().Where(d => docs.Contains(d.Id)).ToDictionaryAsync(d => d.Id, d => d.Name, ct);

        // Document, user and terminal names fall back to null when the id is absent or was not
        // found.
        return rows.Select(r => new ReceiptIssuanceDto(r.Id, r.TicketId, r.Kind, r.Revision, r.Origin, r.DocumentKey,
            r.DocumentId is { } did && docNames.TryGetValue(did, out var docName) ? docName : null,
            r.DeliveryState, r.CreatedAt, r.UserId, userNames.TryGetValue(r.UserId, out var un) ? un : null,
            r.TerminalId, r.TerminalId is { } tid && tillNames.TryGetValue(tid, out var tn) ? tn : null,
            r.DispatchGeneration, r.OpensDrawer, r.DuplicatePossible, r.Reconstructed,
            r.PreviousIssuanceId, r.SourceIssuanceId, r.SplitFromIssuanceId, r.ReturnId, r.PaymentId,
            r.CopyScope, r.CopyContent, r.JobCount, r.FinalJobsCompleted, r.FinalJobsFailed, r.FinalJobsSuperseded,
            r.DeliveryFinalizedAt, jobs.Where(j => j.IssuanceId == r.Id).Select(j => j.Dto).ToList())).ToList();
    }
}
