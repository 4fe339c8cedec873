using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Domain.Procurement.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.ItemCard;

/// <summary>
/// Descargas de artículo resueltas a el DOCUMENTO legible — y a su otro extremo. Aquí se resuelve cada
/// movimiento al almacén de origen y de destino (en las transferencias) y al número humano de su documento.
/// Un documento que ya no resuelve — una devolución del ticket de un cliente genérico, un movimiento del
/// arranque — degrada a su tipo.
/// </summary>
public static class ItemCardDocumentResolver
{
    private sealed record TicketRef(Guid Id, string DisplayNumber, DateTime CreatedAt);

    private sealed record TransferLeg(Guid ReferenceId, Guid BranchId, bool Incoming);

    private sealed record TransferDoc(
        Guid Id, string Number, DateTime CreatedAt, Guid SourceBranchId, Guid SourceStoreId, Guid DestinationBranchId, Guid DestinationStoreId);

    public static async Task<Dictionary<Guid, ItemCardDocument>> ResolveAsync(
        ITenantDbContext db, Guid tenantId, Guid itemId, IReadOnlyList<StockMovement> rows,
        IReadOnlyDictionary<Guid, string> branchNames, CancellationToken ct)
    {
        // Each row is classified once, here. Ids and the final switch both read this map, so a
        // row's kind cannot differ between the query and the assembly.
        var kindOf = rows.ToDictionary(r => r.Id, ItemCardDocumentKinds.Classify);

        // ── Una consulta por tipo documental, de una vez. ──
        var returnIds = Ids("CustomerReturn");
        // An empty id list skips the query and yields an empty map. This applies to every document
        // type below.
        var returnTicket = returnIds.Count == 0 ? [] : await db.CustomerReturns.AsNoTracking()
            .Where(r => returnIds.Contains(r.Id)).ToDictionaryAsync(r => r.Id, r => r.TicketId, ct);

        // Ticket ids come both from sales and from returns that point at a ticket. Distinct lets
        // one query serve both, and a ticket shared by a sale and a return is fetched only once.
        var ticketIds = Ids("Sale", "SaleReversal").Concat(returnTicket.Values).Distinct().ToList();
        var tickets = ticketIds.Count == 0 ? [] : (await db.Tickets.AsNoTracking()
            .Where(t => ticketIds.Contains(t.Id))
            .Select(t => new TicketRef(t.Id, t.DisplayNumber, t.CreatedAt))
            .ToDictionaryAsync(t => t.Id, ct));

        var poIds = Ids("PurchaseOrder");
        var poNumbers = poIds.Count == 0 ? [] : await db.PurchaseOrders.AsNoTracking()
            .Where(p => poIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.PoNumber, ct);

        var invoiceIds = Ids("PurchaseInvoice");
        var invoices = invoiceIds.Count == 0 ? [] : (await db.PurchaseInvoices.AsNoTracking()
            .Where(p => invoiceIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Number, p.SupplierInvoiceNumber, p.CreatedAt })
            .ToListAsync(ct)).ToDictionary(p => p.Id, p => (p.Number, p.SupplierInvoiceNumber, p.CreatedAt));

        var supplierReturnIds = Ids("SupplierReturn");
        var supplierReturns = supplierReturnIds.Count == 0 ? [] : (await db.SupplierReturns.AsNoTracking()
            .Where(r => supplierReturnIds.Contains(r.Id))
            .Select(r => new { r.Id, r.Number, r.CreatedAt })
            .ToListAsync(ct)).ToDictionary(r => r.Id, r => (r.Number, r.CreatedAt));

        var countIds = Ids("StockCount");
        var counts = countIds.Count == 0 ? [] : await db.StockCounts.AsNoTracking()
            .Where(c => countIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.CountNumber, ct);

        var rmaIds = Ids("Rma");
        var rmas = rmaIds.Count == 0 ? [] : await db.RmaRequests.AsNoTracking()
            .Where(r => rmaIds.Contains(r.Id)).ToDictionaryAsync(r => r.Id, r => r.RmaNumber, ct);

        // Las transferencias resuelven los DOS almacenes: la fila es un carril del traslado, pero el documento
        // sobre el que se concilia es uno, y sus cabeceras dicen de dónde salió y a dónde llegó.
        var transferIds = Ids("TransferOut", "TransferIn");
        // These are this item's own movements for the same transfers. They serve only as a
        // fallback: when the transfer header is missing, the other leg's branch still names the
        // counterpart.
        var transferLegs = transferIds.Count == 0 ? [] : await db.StockMovements.AsNoTracking()
            .Where(m => m.TenantId == tenantId && m.InventoryItemId == itemId &&
                        m.ReferenceType == "Transfer" && m.ReferenceId.HasValue &&
                        transferIds.Contains(m.ReferenceId.Value))
            .Select(m => new TransferLeg(m.ReferenceId!.Value, m.BranchId, m.QuantityInBaseUnit > 0))
            .ToListAsync(ct);

        var transfers = transferIds.Count == 0 ? [] : await db.StockTransfers.AsNoTracking()
            .Where(t => transferIds.Contains(t.Id))
            .Select(t => new TransferDoc(
                t.Id, t.Number, t.CreatedAt, t.SourceBranchId, t.SourceStoreId, t.DestinationBranchId, t.DestinationStoreId))
            .ToDictionaryAsync(t => t.Id, ct);

        // Only stores named on transfer headers that were found get looked up. The fallback path
        // shows the branch only, never the store.
        var storeIds = transfers.Values.SelectMany(t => new[] { t.SourceStoreId, t.DestinationStoreId }).Distinct().ToList();
        var storeNames = storeIds.Count == 0 ? [] : await db.Stores.AsNoTracking()
            .Where(st => storeIds.Contains(st.Id)).ToDictionaryAsync(st => st.Id, st => st.Name, ct);

        // ── El ensamble: cada fila, con su documento y su otro extremo. ──
        var result = new Dictionary<Guid, ItemCardDocument>(rows.Count);
        // Each row gets exactly one entry, so every id in rows is a key in the result.
        foreach (var row in rows)
        {
            var kind = kindOf[row.Id];
            result[row.Id] = kind switch
            {
                "Sale" or "SaleReversal" => FromTicket(kind, row.ReferenceId, tickets),
                "CustomerReturn" => FromTicket(kind, row.ReferenceId is { } r && returnTicket.TryGetValue(r, out var t) ? t : null, tickets),
                "PurchaseOrder" => FromNumber(kind, row.ReferenceId, poNumbers),
                "PurchaseInvoice" => row.ReferenceId is { } pi && invoices.TryGetValue(pi, out var p)
                    ? new ItemCardDocument(kind,
                        p.SupplierInvoiceNumber is { } sref ? $"{p.Number} / {sref}" : p.Number,
                        pi, DateTime.SpecifyKind(p.CreatedAt, DateTimeKind.Utc), null, null)
                    : new ItemCardDocument(kind, null, null, null, null, null),
                "SupplierReturn" => row.ReferenceId is { } sr && supplierReturns.TryGetValue(sr, out var sret)
                    ? new ItemCardDocument(kind, sret.Number, sr, DateTime.SpecifyKind(sret.CreatedAt, DateTimeKind.Utc), null, null)
                    : new ItemCardDocument(kind, null, null, null, null, null),
                "StockCount" => FromNumber(kind, row.ReferenceId, counts),
                "Rma" => FromNumber(kind, row.ReferenceId, rmas),
                // El arranque y la entrada no referencian un documento que se pueda abrir: el MOTIVO es lo que
                // dice de dónde salió la pieza, y lo lleva la fila.
                "DailyReset" or "Receipt" => new ItemCardDocument(
                    kind,
                    string.IsNullOrWhiteSpace(row.Reason) ? null : row.Reason.Trim(),
                    null, null, null, null),
                "TransferIn" or "TransferOut" => row.ReferenceId is { } transferId && transfers.TryGetValue(transferId, out var tr)
                    ? FromTransfer(kind, transferId, tr, row.QuantityInBaseUnit > 0, branchNames, storeNames)
                    : new ItemCardDocument(kind, null, null, null, Counterpart(row, transferLegs, branchNames), null),
                _ => new ItemCardDocument(kind, null, null, null, null, null),
            };
        }

        return result;

        // Rows without a ReferenceId are left out, and the ids are deduplicated so each document
        // is fetched once even when many movements point at it.
        List<Guid> Ids(params string[] kinds) => rows
            .Where(r => r.ReferenceId.HasValue && kinds.Contains(kindOf[r.Id]))
            .Select(r => r.ReferenceId!.Value).Distinct().ToList();
    }

    // El documento de un ticket: su número de cara al mostrador — el de los "#101" del recibo — y la hora a la
    // que el ticket quedó cerrado.
    private static ItemCardDocument FromTicket(
        string kind, Guid? ticketId, IReadOnlyDictionary<Guid, TicketRef> tickets) =>
        ticketId is { } id && tickets.TryGetValue(id, out var t)
            ? new ItemCardDocument(kind, t.DisplayNumber, t.Id, DateTime.SpecifyKind(t.CreatedAt, DateTimeKind.Utc), null, null)
            : new ItemCardDocument(kind, null, null, null, null, null);

    private static ItemCardDocument FromTransfer(
        string kind, Guid transferId, TransferDoc transfer, bool incoming,
        IReadOnlyDictionary<Guid, string> branchNames, IReadOnlyDictionary<Guid, string> storeNames)
    {
        // An incoming leg (positive quantity) shows where the stock came from, the source branch;
        // an outgoing leg shows where it went, the destination branch.
        var branchId = incoming ? transfer.SourceBranchId : transfer.DestinationBranchId;
        var storeId = incoming ? transfer.SourceStoreId : transfer.DestinationStoreId;
        return new ItemCardDocument(
            kind,
            transfer.Number,
            transferId,
            DateTime.SpecifyKind(transfer.CreatedAt, DateTimeKind.Utc),
            branchNames.TryGetValue(branchId, out var b) ? b : null,
            storeNames.TryGetValue(storeId, out var s) ? s : null);
    }

    /// <summary>
    /// Orders, counts and RMAs give a number and id only, with no date.
    /// </summary>
    private static ItemCardDocument FromNumber(string kind, Guid? id, IReadOnlyDictionary<Guid, string> numbers) =>
        id is { } g && numbers.TryGetValue(g, out var number)
            ? new ItemCardDocument(kind, number, g, null, null, null)
            : new ItemCardDocument(kind, null, null, null, null, null);

    /// <summary>
    /// La sucursal del otro carril del traslado.
    /// </summary>
    private static string? Counterpart(
        StockMovement row, IReadOnlyList<TransferLeg> legs, IReadOnlyDictionary<Guid, string> branchNames)
    {
        if (row.ReferenceId is not { } reference)
            return null;
        var incoming = row.QuantityInBaseUnit > 0;
        // The other leg has the same reference and the opposite direction. If no such leg exists,
        // or its branch has no name in branchNames, the counterpart is null.
        var leg = legs.FirstOrDefault(l => l.ReferenceId == reference && l.Incoming != incoming);
        return leg is not null && branchNames.TryGetValue(leg.BranchId, out var name) ? name : null;
    }
}
