using Alnerio.Domain.Catalog;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.POS.Events;
using Alnerio.Domain.POS.ValueObjects;

namespace Alnerio.Domain.POS.Aggregates;

public class Ticket : AggregateRoot, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid BranchId { get; private set; }
    public int TicketNumber { get; private set; }
    public Guid TicketNumeratorId { get; private set; }
    public string PeriodKey { get; private set; } = string.Empty;
    public string DisplayNumber { get; private set; } = string.Empty;
    public string State { get; private set; } = WellKnownStates.Ticket.New;
    public Guid CreatedByUserId { get; private set; }
    public decimal Subtotal { get; private set; }
    public decimal TotalTax { get; private set; }
    public decimal TotalDiscount { get; private set; }
    public decimal GrandTotal { get; private set; }
    public decimal TotalPaid { get; private set; }
    public decimal RemainingBalance { get; private set; }
    public string Currency { get; private set; } = "EGP";
    public DateTime CreatedAt { get; private set; }
    public DateTime? ClosedAt { get; private set; }

    /// <summary>
    /// When the ticket reached a settled state — the moment it became daily sales,
    /// independent of when Z was run. Set when a payment settles the ticket in full,
    /// or at close when still unset, and deliberately NOT reset by Reopen.
    /// </summary>
    public DateTime? SoldAt { get; private set; }

    /// <summary>
    /// When the ticket went Voided. Use <see cref="CountsAsSale"/> rather than reading
    /// <see cref="State"/> directly when the question is "did this day sell".
    /// </summary>
    public DateTime? VoidedAt { get; private set; }

    public Guid? VoidShiftId { get; private set; }

    /// <summary>
    /// The sale of this ticket as it stood at the last Z — the grand total when the
    /// ticket counted as a sale at that moment, else 0.
    /// </summary>
    public decimal ReportedSales { get; private set; }

    /// <summary>
    /// The ticket's grand total at the moment it was voided.
    /// </summary>
    public decimal VoidedTotal { get; private set; }

    /// <summary>
    /// The tax on this ticket as it stood at the last Z — TotalTax when the ticket
    /// counted as a sale at that moment, else 0.
    /// </summary>
    public decimal ReportedTax { get; private set; }

    /// <summary>
    /// Whether this ticket has already been taken into a Z. Reopen deliberately does
    /// NOT clear this.
    /// </summary>
    public bool ReportedInZ { get; private set; }

    public bool SalesChanged { get; private set; }

    public DateTime? SentToKitchenAt { get; private set; }
    public uint RowVersion { get; set; }
    public Guid? ShiftId { get; private set; }
    public Guid? CustomerId { get; private set; }
    public string? CustomerName { get; private set; }
    public Guid TicketTypeId { get; private set; }
    public TicketDetails Details { get; private set; } = TicketDetails.Empty;
    public Guid? DepartmentId { get; private set; }

    /// <summary>
    /// The ticket's entry entity link — null until one is recorded.
    /// </summary>
    public Guid? EntryEntityLinkId { get; private set; }

    /// <summary>
    /// The source ticket this ticket was split from — null for an ordinary sale.
    /// </summary>
    public Guid? SplitFromTicketId { get; private set; }

    /// <summary>
    /// Calling this again with the same source does nothing. A different source throws, so the link
    /// can never be overwritten.
    /// </summary>
    public void MarkSplitFrom(Guid sourceTicketId)
    {
        if (SplitFromTicketId is { } existing && existing != sourceTicketId)
            throw new InvalidOperationException("A ticket is split from one source only.");
        SplitFromTicketId = sourceTicketId;
    }
    private readonly List<OrderLine> _orderLines = [];
    public IReadOnlyList<OrderLine> OrderLines => _orderLines.AsReadOnly();

    private readonly List<Payment> _payments = [];
    public IReadOnlyList<Payment> Payments => _payments.AsReadOnly();

    private readonly List<TicketCalculation> _calculations = [];
    public IReadOnlyList<TicketCalculation> Calculations => _calculations.AsReadOnly();

    private readonly List<TicketEntityLink> _entityLinks = [];
    public IReadOnlyList<TicketEntityLink> EntityLinks => _entityLinks.AsReadOnly();

    private readonly List<TicketTag> _tags = [];
    public IReadOnlyList<TicketTag> Tags => _tags.AsReadOnly();

    private Ticket() { } // EF Core

    public static Ticket CreateNumbered(
        Guid tenantId, Guid branchId, int ticketNumber, Guid ticketNumeratorId,
        string periodKey, string displayNumber, Guid createdByUserId,
        Guid? shiftId = null, string currency = "EGP")
    {
        return new Ticket
        {
            TenantId = tenantId,
            BranchId = branchId,
            TicketNumber = ticketNumber,
            TicketNumeratorId = ticketNumeratorId,
            PeriodKey = periodKey,
            DisplayNumber = displayNumber,
            State = WellKnownStates.Ticket.New,
            CreatedByUserId = createdByUserId,
            Subtotal = 0m,
            TotalTax = 0m,
            TotalDiscount = 0m,
            GrandTotal = 0m,
            TotalPaid = 0m,
            RemainingBalance = 0m,
            Currency = currency,
            ShiftId = shiftId,
            CreatedAt = DateTime.UtcNow
        };
    }

    // --- Order management ---

    public OrderLine AddOrder(
        Guid productId, string productNameAr, string productNameEn,
        decimal unitPrice, string currency, decimal quantity, decimal modifierTotal,
        bool hasModifiers, string unitCode = "EA")
    {
        EnsureNotClosedOrVoided();

        // Merge with an existing identical line only when that cannot lose information
        // or change how the line is sold: no modifiers, and neither line is measured
        // (a weighed quantity is a reading taken at that moment, not a count to add to)
        if (!hasModifiers && !SaleUnits.IsMeasured(unitCode))
        {
            var existing = _orderLines.FirstOrDefault(ol =>
                ol.ProductId == productId &&
                ol.UnitPrice == unitPrice &&
                ol.UnitCode == unitCode &&
                ol.CanMerge);

            if (existing is not null)
            {
                // A merged line may keep its original sent or discount state, depending on what
                // CanMerge allows. Only the subtotal is recalculated here.
                existing.MergeQuantity(quantity);
                RecalculateSubtotal();

                // The first order moves a New ticket to Open. Both the merge path and the append
                // path must do this.
                if (State == WellKnownStates.Ticket.New)
                    State = WellKnownStates.Ticket.Open;

                return existing;
            }
        }

        var orderLine = new OrderLine(
            TenantId, Id, productId, productNameAr, productNameEn,
            unitPrice, currency, quantity, modifierTotal, unitCode);

        _orderLines.Add(orderLine);
        RecalculateSubtotal();

        if (State == WellKnownStates.Ticket.New)
            State = WellKnownStates.Ticket.Open;

        return orderLine;
    }

    /// <summary>
    /// Marks sendable orders as sent and returns them — for kitchen routing.
    /// </summary>
    public IReadOnlyList<OrderLine> MarkOrdersSent(IEnumerable<Guid>? orderLineIds = null)
    {
        EnsureNotClosedOrVoided();
        var sentAt = DateTime.UtcNow;
        // A null id list means every sendable line is sent. Ids that are not on this ticket are
        // ignored silently.
        var ids = orderLineIds is null ? null : new HashSet<Guid>(orderLineIds);
        var changed = new List<OrderLine>();

        foreach (var ol in _orderLines)
        {
            if (ids != null && !ids.Contains(ol.Id)) continue;
            if (!ol.IsSendable) continue;
            ol.MarkSent(sentAt);
            changed.Add(ol);
        }

        // SentToKitchenAt records only the first send. Later sends leave it unchanged.
        if (changed.Count > 0 && SentToKitchenAt is null)
            SentToKitchenAt = sentAt;

        return changed;
    }

    public void RemoveOrder(Guid orderLineId)
    {
        EnsureNotClosedOrVoided();
        var line = GetOrderLine(orderLineId);

        // Only lines still New can be removed outright. A line in any other state must be voided
        // instead, so its audit trail is kept.
        if (line.State != WellKnownStates.OrderLine.New)
            throw new DomainException("ORDER_NOT_NEW", "Only new orders can be removed.");

        line.EnsureRemovable();

        _orderLines.Remove(line);
        RecalculateSubtotal();
    }

    /// <summary>
    /// Voids an order line (audit preserved). A reason is required.
    /// </summary>
    public void VoidOrder(Guid orderLineId, string reason)
    {
        EnsureNotClosedOrVoided();
        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("VOID_REASON_REQUIRED", "A reason is required to void an order.");
        var line = GetOrderLine(orderLineId);
        line.Void();
        RecalculateSubtotal();
    }

    /// <summary>
    /// Marks an order as a gift (audit preserved). A reason is required, matching
    /// <see cref="VoidOrder"/>.
    /// </summary>
    public void GiftOrder(Guid orderLineId, string reason)
    {
        EnsureNotClosedOrVoided();
        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("GIFT_REASON_REQUIRED", "A reason is required to gift an order.");
        var line = GetOrderLine(orderLineId);
        line.Gift();
        RecalculateSubtotal();
    }

    // --- Payment management ---

    public Payment AddPayment(
        string paymentMethodId, string paymentMethodName,
        decimal amount, string currency, string paymentType,
        Guid userId, Guid? shiftId = null, decimal changeAmount = 0m, string? idempotencyKey = null)
    {
        EnsureNotClosedOrVoided();
        if (amount <= 0) throw new DomainException("PAYMENT_AMOUNT_INVALID", "Payment amount must be positive.");
        // This rejects payments on a ticket already settled, so a later overpayment is blocked.
        // Note that a single payment can still overshoot, and RemainingBalance is then floored at
        // zero.
        if (RemainingBalance <= 0) throw new DomainException("TICKET_FULLY_PAID", "Ticket is already fully paid.");

        var payment = new Payment(
            TenantId, Id, paymentMethodId, paymentMethodName,
            amount, currency, paymentType, idempotencyKey, changeAmount, shiftId, null);

        _payments.Add(payment);
        TotalPaid = _payments.Sum(p => p.Amount);
        // RemainingBalance is clamped at 0 here, unlike RecalculateSubtotal and
        // RecalculateTotalsFromCalculations, which can leave it negative.
        RemainingBalance = Math.Max(0m, GrandTotal - TotalPaid);

        if (TotalPaid >= GrandTotal)
        {
            State = WellKnownStates.Ticket.Paid;
            // SoldAt is set only once. A later full payment after a refund keeps the first sale
            // time.
            SoldAt ??= payment.PaidAt;
        }

        var domainEvent = new PaymentAddedDomainEvent(
            Id, TenantId, BranchId, userId, amount, paymentMethodName,
            GrandTotal, TotalPaid, RemainingBalance, currency, DepartmentId, TicketTypeId);
        RaiseDomainEvent(domainEvent);

        return payment;
    }

    // --- Calculation management ---

    /// <summary>
    /// Clears all calculation lines.
    /// </summary>
    public void ClearCalculations() => _calculations.Clear();

    /// <summary>
    /// Appends a calculation line (tax, discount or charge) to the ticket.
    /// </summary>
    public TicketCalculation AddCalculation(
        Guid calculationTypeId, string nameAr, string nameEn,
        decimal amount, bool isTax, int sortOrder)
    {
        var calculation = new TicketCalculation(
            TenantId, Id, calculationTypeId, nameAr, nameEn,
            amount, Currency, isTax, sortOrder);

        _calculations.Add(calculation);
        return calculation;
    }

    /// <summary>
    /// Cancels (removes) a single calculation line and recomputes totals.
    /// </summary>
    public void RemoveCalculation(Guid calculationId)
    {
        EnsureNotClosedOrVoided();
        var calc = _calculations.FirstOrDefault(c => c.Id == calculationId)
            ?? throw new DomainException("CALCULATION_NOT_FOUND", $"Calculation {calculationId} not found on this ticket.");

        _calculations.Remove(calc);
        RecalculateTotalsFromCalculations();
    }

    public void RecalculateTotalsFromCalculations()
    {
        TotalTax = _calculations.Where(c => c.IsTax).Sum(c => c.Amount);
        // Only negative non-tax lines count as discount. Positive non-tax lines, such as charges,
        // still reach GrandTotal through the full sum.
        TotalDiscount = _calculations.Where(c => !c.IsTax && c.Amount < 0).Sum(c => c.Amount);
        // GrandTotal is Subtotal plus every calculation amount. Example: subtotal 100, tax +14,
        // discount -10 gives 104.
        GrandTotal = Subtotal + _calculations.Sum(c => c.Amount);
        RemainingBalance = GrandTotal - TotalPaid;
    }

    // --- Discount & Tag methods ---

    /// <summary>
    /// Applies a computed discount to a line item and recomputes the subtotal.
    /// </summary>
    public void ApplyLineDiscount(Guid orderLineId, decimal discountAmount)
    {
        EnsureNotClosedOrVoided();
        var line = GetOrderLine(orderLineId);
        line.ApplyLineDiscount(discountAmount);
        RecalculateSubtotal();
    }

    /// <summary>
    /// Applies a computed discount to the whole ticket via a calculation line —
    /// this method appends a negative-amount calculation record.
    /// </summary>
    public TicketCalculation ApplyTicketDiscount(Guid calculationTypeId, string nameAr, string nameEn, decimal discountAmount)
    {
        EnsureNotClosedOrVoided();
        // The discount is rounded to 2 places, half away from zero, before it is negated. Example:
        // 2.345 becomes -2.35.
        discountAmount = Math.Round(discountAmount, 2, MidpointRounding.AwayFromZero);
        return AddCalculation(calculationTypeId, nameAr, nameEn, -discountAmount, isTax: false, sortOrder: 100);
    }

    public void SetTag(string name, string value)
    {
        EnsureNotClosedOrVoided();
        var existing = _tags.FirstOrDefault(t => t.Name == name);

        if (existing is not null)
            existing.Value = value;
        else
            _tags.Add(new TicketTag(TenantId, Id, name, value));
    }

    // --- Entity Link methods ---

    /// <summary>
    /// Links a typed entity (customer, table, delivery person, etc.) to this ticket.
    /// </summary>
    public void LinkEntity(
        Guid entityId,
        string entityTypeName,
        string entityName,
        Guid? entityTypeId = null,
        Guid? legacyLinkIdOfThisType = null)
    {
        EnsureNotClosedOrVoided();

        TicketEntityLink? existing;
        // With a type id, matching is by that id. Otherwise matching is by type name. A link saved
        // before type ids existed can be upgraded through the given legacy id, but only when it
        // still has no type id.
        if (entityTypeId is { } typeId)
        {
            existing = _entityLinks.FirstOrDefault(el => el.EntityTypeId == typeId);

            if (existing is null && legacyLinkIdOfThisType is { } legacyId)
            {
                existing = _entityLinks.FirstOrDefault(el => el.Id == legacyId && el.EntityTypeId == null);
            }
        }
        else
        {
            existing = _entityLinks.FirstOrDefault(el => el.EntityTypeName == entityTypeName);
        }

        if (existing is not null)
        {
            existing.EntityId = entityId;
            existing.EntityName = entityName;
            // The type id is written only when one is supplied, so a typed link is never cleared
            // back to untyped.
            if (entityTypeId is { } tid)
            {
                existing.EntityTypeId = tid;
            }
        }
        else
        {
            var link = new TicketEntityLink(TenantId, Id, entityId, entityTypeName, entityName, entityTypeId);
            _entityLinks.Add(link);
        }
    }

    /// <summary>
    /// Records the ticket's entry entity link. It can be set only once.
    /// </summary>
    public void MarkEntryEntityLink(Guid linkId)
    {
        // This can be set even on a Closed or Voided ticket, since the state is not checked. Only
        // RemoveEntityLink clears it again.
        if (linkId == Guid.Empty)
            throw new DomainException("ENTRY_ENTITY_LINK_INVALID", "An entry entity link id is required.");
        if (EntryEntityLinkId is not null)
            throw new DomainException("ENTRY_ENTITY_LINK_ALREADY_SET", "This ticket already records an entry entity link.");
        EntryEntityLinkId = linkId;
    }

    /// <summary>
    /// Removes an entity link.
    /// </summary>
    public void RemoveEntityLink(Guid linkId)
    {
        EnsureNotClosedOrVoided();
        var link = _entityLinks.FirstOrDefault(el => el.Id == linkId)
            ?? throw new DomainException("ENTITY_LINK_NOT_FOUND", $"Entity link {linkId} is not on this ticket.");
        _entityLinks.Remove(link);
        // The pinned entry link is cleared with it.
        if (EntryEntityLinkId == linkId)
            EntryEntityLinkId = null;
    }

    /// <summary>
    /// This does not check the ticket state, so a customer can be linked on a Closed or Voided
    /// ticket.
    /// </summary>
    public void LinkCustomer(Guid customerId, string customerName)
    {
        CustomerId = customerId;
        CustomerName = customerName;
    }

    public void UnlinkCustomer()
    {
        // When the ticket type requires a customer, the customer can be replaced through
        // LinkCustomer but never cleared.
        if (Details.RequiresCustomerSnapshot)
            throw new DomainException(
                "TICKET_REQUIRES_CUSTOMER",
                "Cannot unlink customer — this ticket type requires one.");

        CustomerId = null;
        CustomerName = null;
    }

    // --- Ticket type and department (AssignTicketType / UpdateTicketDetails) ---

    /// <summary>
    /// Assign the ticket-type on a ticket that doesn't have one yet. Once set, use
    /// ChangeType to switch it.
    /// </summary>
    public void AssignType(
        Guid ticketTypeId,
        string ticketTypeCode,
        bool requiresCustomer,
        bool requiresAddress,
        bool requiresScheduledAt,
        IReadOnlyList<Guid>? requiredEntityTypeIds = null)
    {
        // Guid.Empty means no type has been assigned yet.
        if (TicketTypeId != Guid.Empty)
            throw new DomainException("TICKET_TYPE_ALREADY_ASSIGNED", "Ticket type is already assigned. Use ChangeType to switch.");

        TicketTypeId = ticketTypeId;
        Details = TicketDetails.FromPolicy(requiresCustomer, requiresAddress, requiresScheduledAt, requiredEntityTypeIds);
    }

    /// <summary>Assign a department on a ticket that doesn't have one yet.</summary>
    public void AssignDepartment(Guid departmentId)
    {
        if (DepartmentId is not null)
            throw new DomainException("TICKET_DEPARTMENT_ALREADY_ASSIGNED", "Department is already assigned. Use the department move to switch.");

        DepartmentId = departmentId;
    }

    /// <summary>
    /// Move a ticket to another department.
    /// <para>
    /// Legal while the ticket is New or Open and not paid in full. When the target department
    /// implies a different ticket type, the move switches it through <see cref="ChangeType"/>,
    /// which raises the type-changed event. Raises <see cref="TicketDepartmentChangedDomainEvent"/>
    /// always.
    /// </para>
    /// </summary>
    public void MoveToDepartment(
        Guid newDepartmentId,
        Guid newTicketTypeId,
        string newTicketTypeCode,
        bool requiresCustomer,
        bool requiresAddress,
        bool requiresScheduledAt,
        Guid movedByUserId,
        string oldTicketTypeCode = "",
        IReadOnlyList<Guid>? requiredEntityTypeIds = null)
    {
        if (newDepartmentId == Guid.Empty)
            throw new DomainException("TICKET_DEPARTMENT_REQUIRED", "A target department is required.");

        if (State != WellKnownStates.Ticket.New && State != WellKnownStates.Ticket.Open)
            throw new DomainException(
                "TICKET_DEPARTMENT_LOCKED",
                "A ticket's department can only be changed while it is New or Open.");

        // A ticket that has been paid in full keeps its department, reopened or not.
        if (TotalPaid > 0m && RemainingBalance <= 0.01m)
            throw new DomainException(
                "TICKET_DEPARTMENT_LOCKED",
                "A ticket that has been paid in full keeps its department, reopened or not.");

        if (DepartmentId == newDepartmentId)
            throw new DomainException("TICKET_ALREADY_IN_DEPARTMENT", "This ticket is already in that department.");

        var oldDepartmentId = DepartmentId;
        var oldTicketTypeId = TicketTypeId;
        var typeChanges = newTicketTypeId != TicketTypeId;

        // The department event is raised before the type change, so consumers see the department
        // move first and then the type-changed event.
        DepartmentId = newDepartmentId;

        RaiseDomainEvent(new TicketDepartmentChangedDomainEvent(
            Id, TenantId, BranchId, movedByUserId,
            oldDepartmentId, newDepartmentId, oldTicketTypeId, newTicketTypeId));

        if (typeChanges)
            ChangeType(newTicketTypeId, newTicketTypeCode, requiresCustomer, requiresAddress, requiresScheduledAt, movedByUserId, oldTicketTypeCode, requiredEntityTypeIds);
    }

    /// <summary>
    /// Change ticket-type while the ticket is still New or Open. Once it has moved to any
    /// non-active state the type is considered immutable.
    /// </summary>
    public void ChangeType(
        Guid newTicketTypeId,
        string newTicketTypeCode,
        bool requiresCustomer,
        bool requiresAddress,
        bool requiresScheduledAt,
        Guid changedByUserId,
        string oldTicketTypeCode = "",
        IReadOnlyList<Guid>? requiredEntityTypeIds = null)
    {
        // Only New and Open qualify. Paid is excluded, so a fully paid ticket can no longer change
        // type even before it is closed.
        if (State != WellKnownStates.Ticket.New && State != WellKnownStates.Ticket.Open)
            throw new DomainException(
                "TICKET_TYPE_LOCKED",
                "Ticket type can only be changed while the ticket is New or Open.");

        var oldTicketTypeId = TicketTypeId;
        TicketTypeId = newTicketTypeId;
        // The existing details are kept and only the requirement snapshots are replaced.
        // AssignType, by contrast, rebuilds the details from the policy.
        Details = Details.WithSnapshots(requiresCustomer, requiresAddress, requiresScheduledAt, requiredEntityTypeIds);

        var domainEvent = new TicketTypeChangedDomainEvent(
            Id, TenantId, BranchId, changedByUserId,
            oldTicketTypeId, oldTicketTypeCode, newTicketTypeId, newTicketTypeCode,
            DepartmentId);
        RaiseDomainEvent(domainEvent);
    }

    public void SetScheduledAt(DateTimeOffset? scheduledAt)
    {
        EnsureNotClosedOrVoided();
        if (scheduledAt is null && Details.RequiresScheduledAtSnapshot)
            throw new DomainException(
                "TICKET_REQUIRES_SCHEDULED_AT",
                "Cannot clear scheduled time — this ticket type requires it.");

        Details = Details.WithScheduledAt(scheduledAt);
    }

    public void SetDeliveryAddress(string? deliveryAddress)
    {
        EnsureNotClosedOrVoided();
        if (string.IsNullOrWhiteSpace(deliveryAddress) && Details.RequiresAddressSnapshot)
            throw new DomainException(
                "TICKET_REQUIRES_ADDRESS",
                "This ticket type requires a delivery address.");

        // A blank address is stored as null.
        Details = Details.WithDeliveryAddress(string.IsNullOrWhiteSpace(deliveryAddress) ? null : deliveryAddress);
    }

    /// <summary>
    /// Records a refund against the ticket — NEGATIVE payments, one per tender drawn on,
    /// that lower the captured total without adding to the bill.
    /// </summary>
    public IReadOnlyList<Payment> RefundPayment(
        decimal amount,
        string reason,
        Guid userId,
        Guid? shiftId = null,
        string? paymentMethodId = null,
        string? tenderType = null,
        IReadOnlyDictionary<string, decimal>? debtCollectedByMethod = null,
        string? idempotencyKey = null,
        bool reasonRequired = true)
    {
        if (amount <= 0)
            throw new DomainException("REFUND_AMOUNT_INVALID", "Refund amount must be positive.");
        if (reasonRequired && string.IsNullOrWhiteSpace(reason))
            throw new DomainException("REFUND_REASON_REQUIRED", "A reason is required for a refund.");
        reason = reason?.Trim() ?? string.Empty;
        // Voided and New tickets cannot be refunded. Open is allowed because a ticket can be
        // partly paid.
        if (State is not (WellKnownStates.Ticket.Paid or WellKnownStates.Ticket.Closed or WellKnownStates.Ticket.Open))
            throw new DomainException(
                "INVALID_TICKET_STATE",
                "Can only refund paid, closed, or open tickets.");

        // Refundable = what was paid, less what was already refunded, less what was
        // collected as debt.
        var paid = _payments.Where(p => p.Amount > 0).Sum(p => p.Amount);
        var refunded = _payments.Where(p => p.Amount < 0).Sum(p => Math.Abs(p.Amount));
        var debtCollected = debtCollectedByMethod is null
            ? 0m
            : debtCollectedByMethod.Values.Sum();
        // Refundable = paid minus refunded minus debt collected. Example: paid 300, refunded 50,
        // debt collected 100 gives 150; a request for 200 is rejected here before any tender is
        // looked at.
        var refundableCredit = paid - refunded - debtCollected;
        if (amount > refundableCredit)
            throw new DomainException(
                    "REFUND_EXCEEDS_PAID",
                    $"Refund amount ({amount}) exceeds refundable balance ({refundableCredit}).")
                { Details = new { Requested = amount, Available = refundableCredit } };

        var tenders = RefundableTenders(debtCollectedByMethod);
        // A refund to a named payment method draws only on that method.
        if (paymentMethodId is not null)
        {
            tenders = tenders.Where(t => t.PaymentMethodId == paymentMethodId).ToList();
            if (tenders.Count == 0)
                throw new DomainException(
                    "REFUND_TENDER_NOT_ON_TICKET",
                    "That payment method did not pay for this ticket, so nothing can be refunded to it.");
        }
        if (tenderType is not null)
        {
            // A tender type bounds the refund to what tenders of that type can return.
            tenders = tenders.Where(t => t.PaymentType == tenderType).ToList();
        }
        // A second cap: even within the refundable balance, the refund cannot exceed what the
        // chosen tenders can still return. A method or type filter that leaves no returnable value
        // makes this sum 0, so any positive amount fails.
        var leftReturnable = tenders.Sum(t => t.Remaining);
        if (amount > leftReturnable)
            throw new DomainException(
                    "REFUND_EXCEEDS_PAID",
                    $"Refund amount ({amount}) exceeds what that tender paid ({leftReturnable}).")
                { Details = new { Requested = amount, Available = leftReturnable } };

        var created = new List<Payment>();
        var toReturn = amount;
        // Tenders are drawn Credit first, then any other type, then Cash, and within one priority
        // the most recently paid first. Example: Credit has 40 left and Cash has 100; a refund of
        // 70 makes a -40 Credit piece and then a -30 Cash piece.
        foreach (var tender in tenders.OrderBy(t => RefundPriority(t.PaymentType)).ThenByDescending(t => t.LastPaidAt))
        {
            if (toReturn <= 0) break;
            var chunk = Math.Min(toReturn, tender.Remaining);
            // A tender with nothing left to return is skipped rather than given a zero-amount
            // payment.
            if (chunk <= 0) continue;

            // The refund piece carries the name of the latest positive payment of that method. The
            // reason is the name only when no such payment exists.
            var originalName = _payments
                .Where(p => p.Amount > 0 && p.PaymentMethodId == tender.PaymentMethodId)
                .OrderBy(p => p.PaidAt)
                .Select(p => p.PaymentMethodName)
                .LastOrDefault();
            var refundMethodName = originalName ?? reason;
            // Each piece gets its own key; a later replay then matches piece for piece.
            var pieceKey = idempotencyKey is null
                ? null
                : created.Count == 0 ? idempotencyKey : $"{idempotencyKey}#{created.Count + 1}";
            var payment = new Payment(
                TenantId, Id, tender.PaymentMethodId, refundMethodName,
                -chunk,
                Currency, tender.PaymentType, pieceKey,
                0m, shiftId, reason);
            _payments.Add(payment);
            created.Add(payment);
            toReturn -= chunk;
        }
        // Debt collected is taken off again here, so TotalPaid after a refund is net of it.
        // AddPayment computes TotalPaid without this deduction, so the two can differ for the same
        // payments.
        TotalPaid = _payments.Sum(p => p.Amount) - debtCollected;
        RemainingBalance = Math.Max(0m, GrandTotal - TotalPaid);

        // Re-open if now under-paid
        if (State == WellKnownStates.Ticket.Paid && TotalPaid < GrandTotal)
            State = WellKnownStates.Ticket.Open;

        return created;
    }

    /// <summary>
    /// The tenders this ticket took, net of refunds already made — what each can still return.
    /// <para>
    /// <paramref name="debtCollectedByMethod"/> carries, per payment method, the value that
    /// is taken off what that method paid. Negative payments of a method that paid nothing
    /// on this ticket are drawn against the tenders, tenders of the same type first.
    /// </para>
    /// </summary>
    public List<RefundableTender> RefundableTenders(
        IReadOnlyDictionary<string, decimal>? debtCollectedByMethod = null)
    {
        var rows = _payments.Where(p => p.Amount > 0)
            .GroupBy(p => p.PaymentMethodId)
            .Select(g =>
            {
                var debtCollected = debtCollectedByMethod is not null
                    && debtCollectedByMethod.TryGetValue(g.Key, out var collected)
                    ? collected : 0m;
                return (
                    MethodId: g.Key,
                    Type: g.First().PaymentType,
                    Paid: g.Sum(p => p.Amount) - debtCollected,
                    Refunded: _payments.Where(r => r.Amount < 0 && r.PaymentMethodId == g.Key).Sum(r => -r.Amount),
                    Last: g.Max(p => p.PaidAt));
            })
            .ToList();
        var tenderIds = rows.Select(r => r.MethodId).ToHashSet();

        // Each tender starts from its net paid amount less refunds of the same method, floored at
        // zero so an over-refunded method never shows a negative amount left.
        var remaining = rows.Select(r => Math.Max(0m, r.Paid - r.Refunded)).ToArray();
        // A negative payment whose payment method did not pay this ticket.
        var legacy = _payments.Where(p => p.Amount < 0 && !tenderIds.Contains(p.PaymentMethodId)).ToList();
        // A refund recorded under a method that never paid this ticket still consumed value. It is
        // charged against the real tenders, tenders of its own type first, so that amount is not
        // returnable twice. Example: a -20 Cash refund with no Cash tender, and tenders Cash-type
        // 15 and Card 50, takes 15 from the first and 5 from Card.
        foreach (var payment in legacy)
        {
            var toReturn = -payment.Amount;
            foreach (var index in Enumerable.Range(0, rows.Count)
                         .OrderBy(i => rows[i].Type == payment.PaymentType ? 0 : 1))
            {
                if (toReturn <= 0) break;
                var chunk = Math.Min(toReturn, remaining[index]);
                remaining[index] -= chunk;
                toReturn -= chunk;
            }
        }

        // Paid is reported net of debt collected, while the amount left is also net of refunds.
        return rows.Select((r, i) => new RefundableTender(r.MethodId, r.Type, r.Paid, remaining[i], r.Last)).ToList();
    }

    private static int RefundPriority(string paymentType) => paymentType switch
    {
        "Credit" => 0,
        "Cash" => 2,
        _ => 1,
    };

    // --- Lifecycle ---

    public void Close(Guid userId)
    {
        if (State != WellKnownStates.Ticket.Paid)
            throw new DomainException("INVALID_TICKET_STATE", "Only paid tickets can be closed.");

        // An active line is one that is neither voided nor gifted, as far as IsActive decides. A
        // ticket made only of gifts or voids cannot close.
        if (!_orderLines.Any(o => o.IsActive))
            throw new DomainException("NO_ACTIVE_ORDERS", "Cannot close a ticket with no active orders.");

        // Allows up to 0.01 of rounding. Example: a balance of 0.01 closes, while 0.02 throws.
        if (RemainingBalance > 0.01m) // allow minor rounding
            throw new DomainException("UNPAID_BALANCE", $"Ticket has unpaid balance of {RemainingBalance}.")
            {
                Details = new { RemainingBalance }
            };

        var oldState = State;
        State = WellKnownStates.Ticket.Closed;
        ClosedAt = DateTime.UtcNow;
        // A ticket not yet stamped as sold is stamped at close.
        SoldAt ??= ClosedAt;

        var domainEvent = new TicketStateChangedDomainEvent(
            Id, TenantId, BranchId, userId, oldState, State,
            GrandTotal, TotalPaid, Currency, DepartmentId, TicketTypeId);
        RaiseDomainEvent(domainEvent);
    }

    /// <summary>
    /// Void a ticket entirely.
    /// Rejected when the payments on it sum above zero (payments must be refunded before
    /// voiding), when no reason is given, and when the ticket is already voided. Resets
    /// subtotal/totals to zero.
    /// </summary>
    public void Void(string reason)
    {
        if (State == WellKnownStates.Ticket.Voided)
            throw new DomainException("TICKET_ALREADY_VOIDED", "Ticket is already voided.");

        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("VOID_REASON_REQUIRED", "A reason is required to void a ticket.");

        var totalPayments = _payments.Sum(p => p.Amount);
        // Refunds are negative, so a ticket that was paid and then fully refunded sums to 0 and
        // can be voided.
        if (totalPayments > 0)
            throw new DomainException("TICKET_HAS_PAYMENTS", "Cannot void a ticket with outstanding payments. Refund first.");

        State = WellKnownStates.Ticket.Voided;
        VoidedAt = DateTime.UtcNow;
        // Captured before the totals are zeroed.
        VoidedTotal = GrandTotal;

        foreach (var line in _orderLines)
        {
            // Lines that are already voided are skipped, so Void is not called twice on them.
            if (line.State != WellKnownStates.OrderLine.Voided) line.Void();
        }

        Subtotal = 0m;
        TotalTax = 0m;
        TotalDiscount = 0m;
        GrandTotal = 0m;
        RemainingBalance = 0m;
    }

    /// <summary>
    /// A ticket counts as daily sales once it has been SETTLED — Paid or Closed.
    /// Returns false for New, Open and Voided.
    /// </summary>
    public static bool CountsAsSale(string state)
        => state is WellKnownStates.Ticket.Paid or WellKnownStates.Ticket.Closed;

    /// <summary>
    /// Called when the ticket is taken into a Z — freezes the reported sales and tax
    /// for this ticket (0 when it does not count as a sale) and flags it as reported.
    /// </summary>
    public void MarkReportedInZ()
    {
        var counts = CountsAsSale(State);
        // Frozen figures do not follow later changes. A reopened and edited ticket keeps these
        // values, and ReportedInZ stays true.
        ReportedSales = counts ? GrandTotal : 0m;
        ReportedTax = counts ? TotalTax : 0m;
        ReportedInZ = true;
    }

    /// <summary>
    /// Reopen a previously closed (paid) ticket so the cashier can add more orders.
    /// A reason is required for the audit trail — who, when, why.
    /// </summary>
    public void Reopen(string reason, Guid userId)
    {
        if (State != WellKnownStates.Ticket.Closed)
            throw new DomainException("TICKET_NOT_CLOSED", "Only closed tickets can be reopened.");

        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("REOPEN_REASON_REQUIRED", "A reason is required to reopen a ticket.");

        var oldState = State;
        State = WellKnownStates.Ticket.Open;
        // SoldAt and ReportedInZ are kept, so the ticket stays dated to its original sale.
        ClosedAt = null;

        var domainEvent = new TicketStateChangedDomainEvent(
            Id, TenantId, BranchId, userId, oldState, State,
            GrandTotal, TotalPaid, Currency, DepartmentId, TicketTypeId);
        RaiseDomainEvent(domainEvent);
    }

    // --- Internal changes methods ---

    /// <summary>
    /// Overwrites the ticket's running totals from a new subtotal.
    /// </summary>
    public void UpdateTotalsAfterOrderChange(decimal newSubtotal)
    {
        Subtotal = newSubtotal;
        // This uses the stored TotalDiscount and TotalTax. Positive non-tax charges from
        // calculations are left out until RecalculateTotalsFromCalculations runs again.
        GrandTotal = Subtotal + TotalDiscount + TotalTax;
        RemainingBalance = GrandTotal - TotalPaid;

        if (State == WellKnownStates.Ticket.New)
            State = WellKnownStates.Ticket.Open;
    }

    private void RecalculateSubtotal()
    {
        // Only active lines count. The subtotal is rounded to 2 places, half away from zero,
        // before the totals are rebuilt.
        Subtotal = Math.Round(_orderLines.Where(o => o.IsActive).Sum(o => o.TotalPrice),
            2, MidpointRounding.AwayFromZero);
        // GrandTotal = Subtotal + Discounts + Taxes (discounts and taxes are separate calculation lines)
        GrandTotal = Subtotal + TotalDiscount + TotalTax;
        RemainingBalance = GrandTotal - TotalPaid;
    }

    /// <summary>
    /// Paid tickets can still send orders. Only Closed and Voided block sending.
    /// </summary>
    public bool CanSendOrders => State != WellKnownStates.Ticket.Closed
                                 && State != WellKnownStates.Ticket.Voided;

    private void EnsureNotClosedOrVoided()
    {
        if (State == WellKnownStates.Ticket.Closed)
            throw new DomainException("TICKET_CLOSED", "Cannot modify a closed ticket.");
        if (State == WellKnownStates.Ticket.Voided)
            throw new DomainException("TICKET_VOIDED", "Cannot modify a voided ticket.");
    }

    private OrderLine GetOrderLine(Guid orderLineId)
        => _orderLines.FirstOrDefault(o => o.Id == orderLineId)
           ?? throw new DomainException("ORDER_NOT_FOUND", $"Order line {orderLineId} not found on this ticket.");
}
