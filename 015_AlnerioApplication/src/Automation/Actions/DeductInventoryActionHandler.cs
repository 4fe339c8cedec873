using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.RuleEngine.Abstractions;

using Microsoft.Extensions.DependencyInjection;

namespace Alnerio.Application.Automation.Actions;

/// <summary>
/// Runs the inventory deduction for a ticket's sent portions.
///
/// <para>
/// The handler is the same capability a person's request uses. A rule says
/// <i>when</i> the deduction runs ("when the ticket is sent to the kitchen");
/// this says <i>how</i> it deducts. The rule is configuration; the behaviour
/// is code — including, most importantly, what happens when the deduction
/// cannot run and the rule is supposed to stop the operation. Then throwing is
/// what refuses the send.
/// </para>
/// </summary>
/// <remarks>
/// <para>
/// <b>Synchronous, and taking part in the operation's transaction.</b> The
/// deduction reads and writes the ticket's recipe depletion and each product's
/// quantity — the very rows the operation is changing. Running it in its own
/// transaction would mean it could commit while the operation that triggered
/// it rolled back, or the other way round; either way the stock would not
/// match what was sent. So it runs on the operation's own
/// <see cref="IRuleActionContext.Services"/> — the scoped database the
/// operation uses.
/// </para>
/// <para>
/// <b>It joins the pipeline's transaction and lands a hair later.</b> The
/// event pipeline ensures a database transaction before it dispatches (so a
/// <c>Transactional</c> rule action has shared state to roll back), and the
/// handler here <i>joins</i> that transaction through
/// <see cref="StoreTransactions"/> — executing on it directly, without opening
/// a transaction of its own. The deduction therefore reaches the database by
/// <c>SaveChanges</c> and is committed by whoever owns the transaction
/// afterwards, together with the operation. If the pipeline owns no
/// transaction (an isolated dispatch, which never ensures one), the handler
/// opens one of its own and commits it, exactly so a deduction still lands
/// where nothing would otherwise commit it.
/// </para>
/// <para>
/// <b><c>Replay: Skip</c> — the carve-out, deliberately.</b> Inventory
/// deduction is the operation, and redelivering it is already precluded by
/// replaying only <i>subscribed</i> handlers on redelivery (§7.6). Re-running
/// this handler on redelivery would deduct twice, or resurrect stock that was
/// added back in the meantime. The framework's other default is right; the
/// carve-out is to say so.
/// </para>
/// <para>
/// <b>Failure is the point.</b> A deduction that cannot be performed — a
/// recipe that no longer resolves, or stock that cannot cover a component —
/// propagates, and then nothing is counted and the operation refuses. What was
/// sent to the kitchen must be what left the stock; a sale that is allowed to
/// count regardless is the hole this whole system exists to close.
/// </para>
/// </remarks>
public class DeductInventoryActionHandler : IRuleActionHandler
{
    public string ActionType => "DeductInventory";

    public ActionExecutionMode ExecutionMode => ActionExecutionMode.Transactional;

    // Carve-out: this action is the operation; redelivery replays only
    // subscribed handlers. Re-running it could deduct twice.
    public RuleActionReplay Replay => RuleActionReplay.Skip;

    // It must run on the operation's own scoped database, not on a fresh one
    // for background throughput.
    public bool RequiresSynchronousExecution => true;

    public async Task ExecuteAsync(RuleActionContext context, CancellationToken ct)
    {
        // The cast assumes the event always carries "ticket.id" as a Guid. A missing key or
        // another type throws here, before any transaction is touched, and that refuses the send.
        var ticketId = (Guid)context.Event.Properties["ticket.id"];
        // This is the operation's scoped context, so the deduction reads and writes the same
        // tracked rows the send is changing.
        var db = context.Services.GetRequiredService<ITenantDbContext>();

        // Join the pipeline's transaction (which it ensures before dispatch)
        // so the deduction shares one atomic transaction with the operation,
        // or — should there be no shared one — open and own a transaction of
        // our own.
        var tx = await StoreTransactions.BeginOrJoinAsync(db, ct);
        // A null tx means the pipeline's transaction was joined. Committing and rolling back then
        // belong to its owner, and this handler only saves.
        try
        {
            await InventoryDeductionService.DeductForTicketAsync(
                context.Event.TenantId, context.Event.BranchId, ticketId, context.Event.UserId,
                db, context.Logger, ct, context.Services.GetService<TimeProvider>());

            // SaveChanges runs inside whichever transaction is current. When the transaction is
            // joined, the rows reach the database now but become durable only when the owner
            // commits.
            await db.SaveChangesAsync(ct);
            // Commit only a transaction this handler opened. Committing a joined one would end the
            // operation's transaction early.
            if (tx is not null)
                await tx.CommitAsync(ct);
        }
        catch when (tx is not null)
        {
            // Abandon the transaction we own so the deduction rolls back, then
            // let the failure refuse the operation.
            StoreTransactions.Abandon(db);
            // Rethrow in every case. For a joined transaction the exception skips this catch, and
            // the pipeline's owner rolls back the deduction along with the send.
            throw;
        }
        finally
        {
            // Dispose the transaction we own, if any.
            if (tx is not null) await tx.DisposeAsync();
        }
    }
}
