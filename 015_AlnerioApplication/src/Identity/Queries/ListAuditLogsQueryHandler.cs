/*
 * Returns one page of the current tenant's audit log, newest first, filtered by action text or
 * exact action names, by user and by a date range taken in the business calendar's timezone. Each
 * row gets the user's full name and a map of the ids its payload references to display names. Ids
 * from every row on the page are resolved together in a single resolver call. Where that lookup
 * yields neither name, the snapshot stored under "$names" in the row's own payload is used
 * instead.
 */
using System.Linq.Expressions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Domain.Common.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace Alnerio.Application.Identity.Queries;

public class ListAuditLogsQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    IBusinessCalendarProvider calendar)
    : IRequestHandler<ListAuditLogsQuery, PagedResult<AuditLogDto>>
{
    public async Task<PagedResult<AuditLogDto>> Handle(ListAuditLogsQuery request, CancellationToken ct)
    {
        var query = db.AuditLog.AsNoTracking().Where(a => a.TenantId == tenant.TenantId);

        // Both sides are lowercased, so the text is a case-insensitive substring match, while
        // named actions must match exactly.
        var text = string.IsNullOrWhiteSpace(request.Action) ? null : request.Action.Trim().ToLower();
        // A null list becomes empty, blank entries are dropped and at most 200 names are kept.
        var named = (request.Actions ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(200).ToList();
        // With both filters given, a row passes if it matches either one, not both.
        if (text is not null && named.Count > 0)
            query = query.Where(a => a.Action.ToLower().Contains(text) || named.Contains(a.Action));
        else if (text is not null)
            query = query.Where(a => a.Action.ToLower().Contains(text));
        else if (named.Count > 0)
            query = query.Where(a => named.Contains(a.Action));
        if (request.UserId is { } uid)
            query = query.Where(a => a.UserId == uid);

        // The timezone lives on the business calendar. Boundaries in that zone
        // need not line up with UTC day boundaries.
        var (fromUtc, toExclusiveUtc) = (await calendar.GetAsync(ct)).RangeUtc(request.FromDate, request.ToDate);
        // A null bound leaves that side of the range open; the upper bound is exclusive.
        if (fromUtc is not null)
            query = query.Where(a => a.Timestamp >= fromUtc.Value);
        if (toExclusiveUtc is not null)
            query = query.Where(a => a.Timestamp < toExclusiveUtc.Value);

        // The size is capped at 500; the skip uses the capped size, so page 3 with size 50 skips
        // 100 rows.
        var pageSize = Math.Min(request.PageSize, 500);
        // Counting before Skip/Take makes the total cover every filtered row, not just this page.
        var total = await query.CountAsync(ct);
        var entries = await query
            .OrderByDescending(a => a.Timestamp)
            .Skip((request.Page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        // One profile query covers the page's distinct users; a user without a profile gets an
        // empty name below.
        var userIds = entries.Select(a => a.UserId).Distinct().ToList();
        var userNames = await db.UserProfiles.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        // Occurrences are kept per row so each row's map holds only its own references, though
        // resolution runs over all of them.
        var candidatesByEntry = entries.ToDictionary(a => a.Id, a => AuditPayloadReferences.CollectOccurrences(a.Action, a.Payload));
        var resolved = await new AuditReferenceResolver(db).ResolveAsync(
            candidatesByEntry.Values.SelectMany(c => c).Select(o => o.Candidate), ct);

        var items = entries.Select(a => new AuditLogDto(
            a.Id, a.UserId, userNames.GetValueOrDefault(a.UserId, string.Empty), a.Action, a.Payload, a.Timestamp,
            ReferencesFor(candidatesByEntry[a.Id], resolved, NameSnapshots(a.Payload)))).ToList();

        return new PagedResult<AuditLogDto>(items, total, request.Page, pageSize);
    }

    /// <summary>Per-referenced-id name snapshots recorded on the audit row itself.</summary>
    private static IReadOnlyDictionary<Guid, AuditReferenceDto> NameSnapshots(string? payload)
    {
        Dictionary<Guid, AuditReferenceDto> map = new();
        // This ordinal text check avoids parsing payloads that cannot hold the snapshot key.
        if (string.IsNullOrEmpty(payload)
            || !payload.Contains("\"$names\"", StringComparison.Ordinal))
            return map;
        try
        {
            using JsonDocument document = JsonDocument.Parse(payload);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("$names", out JsonElement names)
                || names.ValueKind != JsonValueKind.Object)
                return map;

            foreach (JsonProperty entry in names.EnumerateObject())
            {
                // A missing or non-string field reads as an empty string.
                string Read(string key)
                    => entry.Value.TryGetProperty(key, out JsonElement value)
                       && value.ValueKind == JsonValueKind.String
                        ? value.GetString() ?? string.Empty
                        : string.Empty;
                // Keys that are not GUIDs and values that are not objects are skipped; a repeated
                // id keeps the last entry.
                if (Guid.TryParse(entry.Name, out Guid id) && entry.Value.ValueKind == JsonValueKind.Object)
                    map[id] = new AuditReferenceDto(Read("kind"), Read("nameAr"), Read("nameEn"));
            }
        }
        catch (JsonException)
        {
            // A malformed payload contributes no further snapshot names.
        }
        return map;
    }

    private static IReadOnlyDictionary<string, AuditReferenceDto> ReferencesFor(
        IReadOnlyList<AuditReferenceOccurrence> occurrences,
        Dictionary<string, AuditReferenceDto> resolved,
        IReadOnlyDictionary<Guid, AuditReferenceDto> snapshots)
    {
        // Keys are compared ignoring case, so a lookup matches whatever the casing of the id's hex
        // digits.
        Dictionary<string, AuditReferenceDto> map = new(StringComparer.OrdinalIgnoreCase);
        foreach (AuditReferenceOccurrence occurrence in occurrences)
        {
            string rawId = occurrence.Candidate.Id.ToString("D");
            // An unresolved candidate keeps its kind but gets empty names.
            AuditReferenceDto reference = resolved.TryGetValue(
                AuditReferenceResolver.Key(occurrence.Candidate.Kind, occurrence.Candidate.Id),
                out AuditReferenceDto? name)
                ? name
                : new AuditReferenceDto(occurrence.Candidate.Kind, string.Empty, string.Empty);
            // The snapshot is used only when both resolved names are empty, and the kind still
            // comes from the candidate.
            if (reference.NameAr.Length == 0 && reference.NameEn.Length == 0
                && snapshots.TryGetValue(occurrence.Candidate.Id, out AuditReferenceDto? snapshot))
                reference = new AuditReferenceDto(occurrence.Candidate.Kind, snapshot.NameAr, snapshot.NameEn);
            // Each occurrence is stored under "property:id", and the bare id keeps the first
            // occurrence seen, so one id under two properties gives two specific keys and one bare
            // key.
            map[$"{occurrence.Property}:{rawId}"] = reference;
            map.TryAdd(rawId, reference);
        }
        return map;
    }
}
