using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Deferred;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.POS.Enums;
using Microsoft.Extensions.Logging;
using Alnerio.Domain.KDS.Entities;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.KDS.Enums;
using Alnerio.Mediation;
namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Splits a Ticket's lines into a new Ticket. The new Ticket enters the flow
/// at its type's initial state. The moved lines take their timers and kitchen
/// cards along, and the headers of both tickets are recalculated.
/// </summary>
public class SplitTicketCommandHandler : IRequestHandler<SplitTicketCommand, SplitTicketResult>
{
    private readonly ITenantDbContext kle;
    private readonly ITicketRepository klf;
    private readonly AutoTaxService klg;
    private readonly ITicketNumberAllocator klh;
    private readonly ICurrentTenantService kli;

    // Resolves the new ticket's initial status rows the same way ticket
    // creation does.
    private readonly TicketStatusInitializer klj;

    // Collector for deferred events raised during the split.
    private readonly DeferredEvents klk;
    private readonly ILogger<SplitTicketCommandHandler> kll;

    public SplitTicketCommandHandler(
        ITenantDbContext db,
        ITicketRepository ticketRepository,
        AutoTaxService autoTaxService,
        ITicketNumberAllocator allocator,
        ICurrentTenantService tenant,
        TicketStatusInitializer statusInitializer,
        DeferredEvents deferred,
        ILogger<SplitTicketCommandHandler> logger)
    {
        kle = db; klf = ticketRepository; klg = autoTaxService; klh = allocator; kli = tenant; klj = statusInitializer; klk = deferred; kll = logger;
    }

    /// <summary>
    /// Kitchen cards holding moved lines: a card whose non-voided lines all moved
    /// follows the new ticket whole; a card that straddles the split is split off
    /// through <see cref="KdsTicket.SplitOff"/> and the moved lines go to the new card.
    /// </summary>
    private async Task MoveKitchenCardsAsync(
        Guid sourceTicketId, Ticket newTicket, HashSet<Guid> movedLineIds,
        CancellationToken ct)
    {
        // A List is taken so the set can be used in Contains inside the LINQ-to-SQL query.
        var moved = movedLineIds.ToList();
        var cards = await kle.KdsTickets
            .Where(k => k.TicketId == sourceTicketId && k.State != KdsTicketState.Served && k.State != KdsTicketState.Voided
                && kle.KdsOrderLines.Any(l => l.KdsTicketId == k.Id
                    && l.OrderLineId != null && moved.Contains(l.OrderLineId.Value)))
            .ToListAsync(ct);
        if (cards.Count == 0) return;

        var cardIds = cards.Select(c => c.Id).ToList();
        var lines = await kle.KdsOrderLines
            .Where(l => cardIds.Contains(l.KdsTicketId))
            .ToListAsync(ct);

        foreach (var card in cards)
        {
            var cardLines = lines.Where(l => l.KdsTicketId == card.Id).ToList();
            // Voided lines are ignored when deciding whether a card moves whole. A card whose only
            // unmoved lines are voided follows the new ticket, voided lines included.
            if (cardLines.Where(l => !l.IsVoided)
                .All(l => l.OrderLineId != null && moved.Contains(l.OrderLineId.Value)))
            {
                card.MoveToTicket(newTicket.Id, newTicket.TicketNumber, newTicket.DisplayNumber);
            }
            else
            {
                // For a straddling card, the SplitOff copy is added and only the moved lines are
                // re-pointed to it. Voided and unmoved lines stay on the original card.
                var forTicket = KdsTicket.SplitOff(
                    card, newTicket.Id, newTicket.TicketNumber, newTicket.DisplayNumber);
                kle.KdsTickets.Add(forTicket);
                foreach (var l in cardLines.Where(l =>
                    l.OrderLineId != null && moved.Contains(l.OrderLineId.Value)))
                    l.MoveToCard(forTicket.Id);
            }
        }

        await kle.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Fills a missing Department: first from the latest ticket of the same type
    /// that has one, then from the type's own (default first) active department.
    /// </summary>
    async Task<SplitInheritance> ResolveInheritanceAsync(
        Guid tenantId, SplitInheritance fromSource, CancellationToken ct)
    {
        // A department on the source always wins. The lookups below run only when it is null.
        if (fromSource.DepartmentId != null)
            return fromSource;

        // The latest ticket of the type with a department is preferred over the type default. The
        // type default is queried anyway, even when this fallback is found.
        var fallback = await kle.Tickets.AsNoTracking()
            .Where(t => t.TicketTypeId == fromSource.TicketTypeId && t.DepartmentId != null)
            .OrderByDescending(t => t.CreatedAt)
            .Select(t => new { t.Id, DepartmentId = t.DepartmentId!.Value })
            .FirstOrDefaultAsync(ct);

        var typeDefaultDept = await kle.Departments.AsNoTracking()
            .Where(d => d.TicketTypeId == fromSource.TicketTypeId && d.IsActive)
            .OrderByDescending(d => d.IsDefault)
            .Select(d => (Guid?)d.Id)
            .FirstOrDefaultAsync(ct);

        if (fallback != null)
        {
            kll.LogInformation(
                "Split: inheriting DepartmentId from ticket {BasedOn} (type {TypeId}) for tenant {TenantId}",
                fallback.Id, fromSource.TicketTypeId, tenantId);
            return fromSource with { DepartmentId = fallback.DepartmentId };
        }

        if (typeDefaultDept != null)
        {
            kll.LogInformation(
                "Split: inheriting DepartmentId from ticket type {TypeId} default for tenant {TenantId}",
                fromSource.TicketTypeId, tenantId);
            return fromSource with { DepartmentId = typeDefaultDept };
        }

        kll.LogWarning(
            "Split: no DepartmentId could be inherited for type {TypeCode} — no ticket of the type has a Department and the type has no DefaultDepartment. Tenant={TenantId}",
            fromSource.TicketTypeCode, tenantId);
        // The throw comes before any transaction starts, so nothing has been written yet.
        throw new DomainException(
            "MissingDepartment",
            $"Ticket Type {fromSource.TicketTypeCode} has no department to inherit and no default department.");
    }

    /// <summary>
    /// The fields the new ticket takes over from the source ticket and its type.
    /// </summary>
    private sealed record SplitInheritance(
        Guid? DepartmentId,
        Guid TicketTypeId,
        string TicketTypeCode,
        bool RequiresCustomer,
        bool RequiresAddress,
        bool RequiresScheduledAt,
        IReadOnlyList<Guid> RequiredEntityTypeIds);

    public async Task<SplitTicketResult> Handle(SplitTicketCommand request, CancellationToken ct)
    {
        var tenantId = kli.TenantId;
        var toSplitSet = request.OrderLineIds.ToHashSet();

        // The ticket is matched through the requested lines. SingleAsync throws when none of
        // those lines is on it, for example on an empty OrderLineIds.
        var source = await kle.Tickets.AsNoTracking()
            .Include(t => t.EntityLinks)
            .Where(t => t.Id == request.TicketId
                && kle.OrderLines.Any(l => l.TicketId == t.Id && toSplitSet.Contains(l.Id)))
            .SingleAsync(ct);
        var sourceTypeCode = await kle.TicketTypes.AsNoTracking()
            .Where(t => t.Id == source.TicketTypeId)
            .Select(t => t.Code)
            .FirstOrDefaultAsync(ct) ?? string.Empty;

        var fromSource = new SplitInheritance(
            source.DepartmentId, source.TicketTypeId, sourceTypeCode,
            source.Details.RequiresCustomerSnapshot, source.Details.RequiresAddressSnapshot,
            source.Details.RequiresScheduledAtSnapshot, source.Details.RequiredEntityTypeIds);
        var inh = await ResolveInheritanceAsync(tenantId, fromSource, ct);

        // Everything from here to commit is one transaction. Any exception rolls back the new
        // ticket, the moves and the totals together.
        IDbContextTransaction parentTx = await kle.Database.BeginTransactionAsync(ct);
        Ticket newTicket;
        try
        {
            // Touch the source row so that concurrent splits of the same ticket
            // queue behind this one.
            await kle.Tickets.Where(t => t.Id == source.Id).ExecuteUpdateAsync(
                setters => setters.SetProperty(t => t.State, t => t.State), ct);

            var lineTimers = await kle.OrderLines
                .Where(l => l.TicketId == source.Id && l.TimerId != null)
                .Select(l => new { l.Id, TimerId = l.TimerId!.Value })
                .ToListAsync(ct);
            var movingTimerIds = lineTimers
                .Where(l => toSplitSet.Contains(l.Id))
                .Select(l => l.TimerId)
                .Distinct()
                .ToList();
            // A timer still shared with a line that stays behind remains on the source.
            var sharedTimerIds = lineTimers
                .Where(l => movingTimerIds.Contains(l.TimerId) && !toSplitSet.Contains(l.Id))
                .Select(l => l.TimerId)
                .ToHashSet();
            // Timers still shared with a staying line are dropped here, so a timer moves only when
            // every line using it moves. Example: timer T on lines A and B, split {A} keeps T on
            // the source; split {A, B} moves it.
            movingTimerIds.RemoveAll(sharedTimerIds.Contains);

            // Number allocation and the Ticket INSERT share a savepoint: when a
            // concurrent creation takes the same number, roll back to it and
            // allocate again. The new ticket keeps the source's type.
            var allocated = await klh.NextAsync(source.TicketTypeId, null, ct);
            for (var attempt = 1; ; attempt++)
            {
                newTicket = Ticket.CreateNumbered(
                    tenantId, source.BranchId, allocated.Number, allocated.NumeratorId,
                    allocated.PeriodKey, allocated.DisplayNumber, kli.UserId, source.ShiftId, source.Currency);
                newTicket.AssignType(inh.TicketTypeId, inh.TicketTypeCode, inh.RequiresCustomer,
                    inh.RequiresAddress, inh.RequiresScheduledAt, inh.RequiredEntityTypeIds);
                if (inh.DepartmentId is Guid departmentId)
                    newTicket.AssignDepartment(departmentId);
                newTicket.MarkSplitFrom(source.Id);
                // The savepoint is taken after allocation and before the INSERT, so rolling
                // back to it undoes only the failed INSERT and keeps the rest of the parent
                // transaction.
                await parentTx.CreateSavepointAsync("allocate_ticket_number", ct);
                await kle.Tickets.AddAsync(newTicket, ct);
                try
                {
                    await kle.SaveChangesAsync(ct);
                    break;
                }
                catch (DbUpdateException ex) when (attempt < 8 && klh.IsNumberingCollision(ex))
                {
                    kll.LogWarning(ex,
                        "Split: ticket number {DisplayNumber} already taken, retrying",
                        allocated.DisplayNumber);
                    await parentTx.RollbackToSavepointAsync("allocate_ticket_number", ct);
                    // The rolled-back Ticket is still tracked as Added, so it is detached
                    // here. Otherwise the next SaveChangesAsync would insert it again next to
                    // the freshly created ticket.
                    kle.Entry(newTicket).State = EntityState.Detached;
                    allocated = await klh.RetryAsync(allocated, ct);
                }
            }

            // The new ticket enters its type's flow at the initial status rows, staged for the
            // final save.
            await klj.AddInitialValuesAsync(tenantId, newTicket.Id, newTicket.TicketTypeId, kli.UserId, ticketIsNew: true, ct);

            // This runs after the new ticket is saved, so newTicket.Id exists in the database
            // before lines point at it.
            await kle.OrderLines
                .Where(o => o.TicketId == source.Id && toSplitSet.Contains(o.Id))
                .ExecuteUpdateAsync(setters => setters.SetProperty(o => o.TicketId, newTicket.Id), ct);

            if (movingTimerIds.Count > 0)
            {
                await kle.TicketTimers
                    .Where(t => movingTimerIds.Contains(t.Id))
                    .ExecuteUpdateAsync(setters => setters.SetProperty(t => t.TicketId, newTicket.Id), ct);
            }

            // The source's entity links (one per entity type) follow the new ticket, and the
            // source keeps all of its links.
            foreach (var link in source.EntityLinks)
            {
                newTicket.LinkEntity(link.EntityId, link.EntityTypeName, link.EntityName, link.EntityTypeId);
            }

            // The cards move before the totals are computed. The header updates and the final
            // SaveChangesAsync below then run in the same transaction as the card changes.
            await MoveKitchenCardsAsync(source.Id, newTicket, toSplitSet, ct);

            // This is read after the kitchen cards move, so cards that left with the new ticket no
            // longer count. Any non-closed card still on the source sets it to "Open"; otherwise
            // it keeps its prior state.
            var sourceNewState = await kle.KdsTickets.AnyAsync(
                k => k.TicketId == source.Id && k.State != KdsTicketState.Served && k.State != KdsTicketState.Voided, ct)
                ? "Open"
                : source.State;

            // Subtotals are summed in the database after the ExecuteUpdate moved the lines, so
            // each ticket counts only its own lines. Example: lines 2×5.00 and 1×3.00, split the
            // second, source 10.00, new 3.00.
            var sourceSubtotal = await TicketOperations.RecalculateActiveSubtotalAsync(kle, source.Id, ct);
            var sourceTax = await klg.ApplyAutoTaxesAsync(source.Id, tenantId, sourceSubtotal, source.TotalPaid, source.Currency, ct);

            var newSubtotal = await TicketOperations.RecalculateActiveSubtotalAsync(kle, newTicket.Id, ct);
            var newTax = await klg.ApplyAutoTaxesAsync(newTicket.Id, tenantId, newSubtotal, newTicket.TotalPaid, newTicket.Currency, ct);

            await kle.Tickets.Where(t => t.Id == source.Id).ExecuteUpdateAsync(
                setters => setters
                    .SetProperty(t => t.Subtotal, sourceSubtotal)
                    .SetProperty(t => t.TotalTax, sourceTax.TotalTax)
                    .SetProperty(t => t.TotalDiscount, sourceTax.TotalDiscount)
                    .SetProperty(t => t.GrandTotal, sourceTax.GrandTotal)
                    .SetProperty(t => t.RemainingBalance, sourceTax.RemainingBalance)
                    .SetProperty(t => t.State, sourceNewState), ct);

            await kle.Tickets.Where(t => t.Id == newTicket.Id).ExecuteUpdateAsync(
                setters => setters
                    .SetProperty(t => t.Subtotal, newSubtotal)
                    .SetProperty(t => t.TotalTax, newTax.TotalTax)
                    .SetProperty(t => t.TotalDiscount, newTax.TotalDiscount)
                    .SetProperty(t => t.GrandTotal, newTax.GrandTotal)
                    .SetProperty(t => t.RemainingBalance, newTax.RemainingBalance)
                    .SetProperty(t => t.State, "Open"), ct);

            // This flushes the tracked entity links, and the commit follows.
            await kle.SaveChangesAsync(ct);
            await parentTx.CommitAsync(ct);
        }
        catch
        {
            await parentTx.RollbackAsync(ct);
            throw;
        }
        finally
        {
            await parentTx.DisposeAsync();
        }

        // This is read after commit and outside the transaction, so the DTO reflects the committed
        // rows.
        var sourceDto = await TicketOperations.ReloadAndMapAsync(kle, source.Id, ct);
        var newTicketDto = await TicketOperations.ReloadAndMapAsync(kle, newTicket.Id, ct);
        return new SplitTicketResult(sourceDto, newTicketDto);
    }
}
