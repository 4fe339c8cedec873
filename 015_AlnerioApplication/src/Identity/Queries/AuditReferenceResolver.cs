/*
 * Turns audit references, given as kind and id pairs, into display names for both language slots.
 * ResolveAsync groups the candidates by kind and calls LoadAsync once for each group. LoadAsync
 * picks the table for that kind, reads only the id and naming columns, and maps each row to a
 * Named value. The results are gathered into one dictionary keyed by the string that Key builds,
 * so callers must build their lookup keys with Key too.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Identity.Queries;

/// <summary>
/// Batches referenced entity identifiers back into display names. Group-by-kind,
/// query-by-id is O(distinct kinds) queries instead of one per row.
/// </summary>
public sealed class AuditReferenceResolver
{
    /// <summary>
    /// The only state the class holds; each call to ResolveAsync reuses it and awaits its queries
    /// one after another.
    /// </summary>
    private readonly ITenantDbContext ndb;

    public AuditReferenceResolver(ITenantDbContext db) => ndb = db;

    /// <summary>
    /// Returns an entry only for ids that a query actually found. Ids of unknown kinds and ids with
    /// no matching row are left out, so callers must handle a missing key.
    /// </summary>
    public async Task<Dictionary<string, AuditReferenceDto>> ResolveAsync(
        IEnumerable<AuditReferenceCandidate> candidates, CancellationToken ct)
    {
        // Key always writes the Guid in lowercase, so matching that ignores case only matters for
        // the kind part of the key.
        var result = new Dictionary<string, AuditReferenceDto>(StringComparer.OrdinalIgnoreCase);

        // Grouping compares kinds case-sensitively, as the switch in LoadAsync does. So "Ticket"
        // forms its own group and falls through to the empty default.
        foreach (var group in candidates.GroupBy(c => c.Kind, c => c.Id, StringComparer.Ordinal))
        {
            // Removing repeated ids keeps the IN list in the query short when many audit rows
            // point at the same entity.
            var ids = group.Distinct().ToList();
            // A kind that has candidates costs one round trip, even if the query then matches no
            // row.
            var named = await LoadAsync(group.Key, ids, ct);
            foreach (var n in named)
                result[Key(group.Key, n.Id)] = new AuditReferenceDto(group.Key, n.NameAr, n.NameEn);
        }

        return result;
    }

    /// <summary>
    /// Builds the lookup key shared with callers. For example, kind "ticket" with a Guid
    /// gives "ticket:" followed by the 36-character hyphenated form.
    /// </summary>
    public static string Key(string kind, Guid id) => $"{kind}:{id:D}";

    /// <summary>
    /// The switch matches the kind string exactly. Each case filters with ids.Contains, which
    /// Entity Framework turns into a SQL IN clause. IgnoreQueryFilters turns off the context's
    /// global filters, so rows those filters would hide still resolve to a name. A ticket with an
    /// empty or null DisplayNumber falls back to its TicketNumber. A shift has no name, so its
    /// OpenedAt is marked as UTC and written in round-trip "o" format, which ends in "Z". The
    /// purchase order line and purchase invoice line cases use an inner join to their parent, which
    /// gives labels such as "PO-17 #3". A line whose parent is not found yields no entry. For
    /// payment methods, Name fills the English slot.
    /// </summary>
    private async Task<List<Named>> LoadAsync(string kind, List<Guid> ids, CancellationToken ct) => kind switch
    {
        "ticket" => (await ndb.Tickets.IgnoreQueryFilters()
            .Where(x => ids.Contains(x.Id))
            .Select(t => new { t.Id, t.TicketNumber, t.DisplayNumber })
            .ToListAsync(ct))
            .Select(t => Same(t.Id, string.IsNullOrEmpty(t.DisplayNumber) ? t.TicketNumber.ToString() : t.DisplayNumber))
            .ToList(),

        "orderLine" => (await ndb.OrderLines.IgnoreQueryFilters()
            .Where(x => ids.Contains(x.Id))
            .Select(l => new { l.Id, l.ProductNameAr, l.ProductNameEn, l.Quantity })
            .ToListAsync(ct))
            .Select(l => new Named(l.Id, WithQuantity(l.ProductNameAr, l.Quantity), WithQuantity(l.ProductNameEn, l.Quantity)))
            .ToList(),

        "product" => (await ndb.Products.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(p => new { p.Id, p.NameAr, p.NameEn }).ToListAsync(ct)).Select(b => new Named(b.Id, b.NameAr, b.NameEn)).ToList(),

        "user" => (await ndb.UserProfiles.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(u => new { u.Id, u.FullName }).ToListAsync(ct)).Select(u => Same(u.Id, u.FullName)).ToList(),

        "terminal" => (await ndb.Terminals.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(r => new { r.Id, r.Name }).ToListAsync(ct)).Select(r => Same(r.Id, r.Name)).ToList(),

        "customer" => (await ndb.Customers.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(t => new { t.Id, t.Name }).ToListAsync(ct)).Select(t => Same(t.Id, t.Name)).ToList(),

        "shift" => (await ndb.Shifts.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(s => new { s.Id, s.OpenedAt }).ToListAsync(ct))
            .Select(s => Same(s.Id, DateTime.SpecifyKind(s.OpenedAt, DateTimeKind.Utc).ToString("o"))).ToList(),

        "store" => (await ndb.Stores.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(c => new { c.Id, c.Name }).ToListAsync(ct)).Select(c => Same(c.Id, c.Name)).ToList(),

        "branch" => (await ndb.Branches.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(e => new { e.Id, e.Name }).ToListAsync(ct)).Select(e => Same(e.Id, e.Name)).ToList(),

        "batch" => (await ndb.BatchStocks.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(b => new { b.Id, b.BatchNumber }).ToListAsync(ct)).Select(b => Same(b.Id, b.BatchNumber)).ToList(),

        "serial" => (await ndb.SerialNumbers.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(s => new { s.Id, s.SerialNumber }).ToListAsync(ct)).Select(s => Same(s.Id, s.SerialNumber)).ToList(),

        "batchRecall" => (await ndb.BatchRecalls.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(l => new { l.Id, l.LotNumber }).ToListAsync(ct)).Select(l => Same(l.Id, l.LotNumber)).ToList(),

        "rma" => (await ndb.RmaRequests.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(r => new { r.Id, r.RmaNumber }).ToListAsync(ct)).Select(r => Same(r.Id, r.RmaNumber)).ToList(),

        "supplier" => (await ndb.Suppliers.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(r => new { r.Id, r.NameAr, r.NameEn }).ToListAsync(ct)).Select(r => new Named(r.Id, r.NameAr, r.NameEn)).ToList(),

        "purchaseOrder" => (await ndb.PurchaseOrders.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(p => new { p.Id, p.PoNumber }).ToListAsync(ct)).Select(p => Same(p.Id, p.PoNumber)).ToList(),

        "purchaseOrderLine" => (await ndb.PurchaseOrderLines.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Join(ndb.PurchaseOrders.IgnoreQueryFilters(),
                l => l.PurchaseOrderId, p => p.Id,
                (l, p) => new { l.Id, l.LineNumber, p.PoNumber })
            .ToListAsync(ct)).Select(l => Same(l.Id, $"{l.PoNumber} #{l.LineNumber}")).ToList(),

        "purchaseInvoice" => (await ndb.PurchaseInvoices.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(p => new { p.Id, p.Number }).ToListAsync(ct)).Select(p => Same(p.Id, p.Number)).ToList(),

        "purchaseInvoiceLine" => (await ndb.PurchaseInvoiceLines.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Join(ndb.PurchaseInvoices.IgnoreQueryFilters(),
                l => l.PurchaseInvoiceId, g => g.Id,
                (l, g) => new { l.Id, l.LineNumber, g.Number })
            .ToListAsync(ct)).Select(l => Same(l.Id, $"{l.Number} #{l.LineNumber}")).ToList(),

        "stockCount" => (await ndb.StockCounts.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(r => new { r.Id, r.CountNumber }).ToListAsync(ct)).Select(r => Same(r.Id, r.CountNumber)).ToList(),

        "printer" => (await ndb.Printers.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(s => new { s.Id, s.Name }).ToListAsync(ct)).Select(s => Same(s.Id, s.Name)).ToList(),

        "department" => (await ndb.Departments.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(d => new { d.Id, d.NameAr, d.NameEn }).ToListAsync(ct)).Select(d => new Named(d.Id, d.NameAr, d.NameEn)).ToList(),

        "ticketNumerator" => (await ndb.TicketNumerators.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(t => new { t.Id, t.Name }).ToListAsync(ct)).Select(t => Same(t.Id, t.Name)).ToList(),

        "template" => (await ndb.PrintTemplates.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(d => new { d.Id, d.Name }).ToListAsync(ct)).Select(d => Same(d.Id, d.Name)).ToList(),

        "category" => (await ndb.Categories.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(t => new { t.Id, t.NameAr, t.NameEn }).ToListAsync(ct)).Select(t => new Named(t.Id, t.NameAr, t.NameEn)).ToList(),

        "ticketType" => (await ndb.TicketTypes.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(i => new { i.Id, i.NameAr, i.NameEn })
            .ToListAsync(ct)).Select(i => new Named(i.Id, i.NameAr, i.NameEn)).ToList(),

        "paymentMethod" => (await ndb.PaymentMethods.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(p => new { p.Id, p.NameAr, p.Name })
            .ToListAsync(ct)).Select(p => new Named(p.Id, p.NameAr, p.Name)).ToList(),

        "role" => (await ndb.Roles.IgnoreQueryFilters().Where(x => ids.Contains(x.Id))
            .Select(r => new { r.Id, r.Name }).ToListAsync(ct)).Select(r => Same(r.Id, r.Name)).ToList(),

        _ => []
    };

    /// <summary>
    /// Holds the Arabic and English display names that are copied into AuditReferenceDto.
    /// </summary>
    private readonly record struct Named(Guid Id, string NameAr, string NameEn);

    /// <summary>
    /// Used for entities that have only one name column. The same text fills both language slots.
    /// </summary>
    private static Named Same(Guid id, string name) => new(id, name, name);

    /// <summary>
    /// A quantity of exactly 1 leaves the name unchanged, and a decimal 1.000 compares equal to 1
    /// here. Any other quantity is appended with at most three decimals, using the current
    /// culture's number format. For example, 2.5 gives "Milk × 2.5" and 1.23456 gives "Milk ×
    /// 1.235".
    /// </summary>
    private static string WithQuantity(string name, decimal quantity) =>
        quantity == 1 ? name : $"{name} × {quantity:0.###}";
}
