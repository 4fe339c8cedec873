/*
 * Converts a Ticket aggregate and its child collections into a TicketDto. Each collection is
 * projected to its DTO and turned into a list before the ticket DTO is built: order lines with
 * their modifiers and recipe customizations, payments, calculations, entity links and tags. Stored
 * state and payment type strings become enums, with a fixed fallback when parsing fails. The
 * settling change is worked out from the payments by a domain helper instead of being read from
 * the ticket.
 */
using Alnerio.Application.POS.DTOs;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Enums;

namespace Alnerio.Application.POS.Mapping;

public static class TicketMapper
{
    public static TicketDto ToDto(Ticket ticket)
    {
        // An unrecognised or null state string falls back to New rather than throwing, so a bad
        // stored value still maps.
        var state = Enum.TryParse<TicketState>(ticket.State, out var s) ? s : TicketState.New;

        // Order line states follow the same rule as the ticket state and fall back to New.
        // TryParse is case-sensitive here, and it also accepts numeric strings.
        var orderLines = ticket.OrderLines.Select(o => new OrderLineDto(
            o.Id, o.ProductId, o.ProductNameAr, o.ProductNameEn, o.UnitPrice, o.Currency,
            o.Quantity, o.TotalPrice,
            Enum.TryParse<OrderLineState>(o.State, out var os) ? os : OrderLineState.New,
            o.Modifiers.Select(m => new OrderLineModifierDto(m.ModifierId, m.NameAr, m.NameEn, m.PriceAdjustment)).ToList(),
            o.RecipeCustomizations.Select(c => new OrderRecipeCustomizationDto(
                c.ProductRecipeId, c.OriginalInventoryItemId, c.OriginalNameAr, c.OriginalNameEn,
                c.Action, c.SubstituteInventoryItemId, c.SubstituteNameAr, c.SubstituteNameEn, c.PriceAdjustment)).ToList(),
            o.SerialNumber, o.BatchNumber, o.BatchExpiryDate, o.UnitCost, o.Notes, o.SentAt,
            UnitCode: o.UnitCode,
            TimerId: o.TimerId,
            TimedMinutes: o.TimedMinutes)).ToList();

        // A payment type string that does not parse is reported as Cash.
        var payments = ticket.Payments.Select(p => new PaymentDto(
            p.Id, p.PaymentMethodId, p.PaymentMethodName, p.Amount, p.Currency,
            Enum.TryParse<PaymentType>(p.PaymentType, out var pt) ? pt : PaymentType.Cash,
            p.PaidAt, p.ChangeAmount, p.Reason)).ToList();

        // Ordering on false before true puts non-tax lines first. Within each group, negative
        // amounts come before non-negative ones, then SortOrder decides. Example: tax 5, discount
        // -2 and service charge 3 come out as -2, 3, 5.
        var calculations = ticket.Calculations
            .OrderBy(c => c.IsTax).ThenBy(c => c.Amount >= 0).ThenBy(c => c.SortOrder)
            .Select(c => new TicketCalculationDto(c.Id, c.CalculationTypeId, c.NameAr, c.NameEn,
                c.Amount, c.Currency, c.IsTax, c.SortOrder)).ToList();

        var entityLinks = ticket.EntityLinks.Select(e => new EntityLinkDto(
            e.Id, e.EntityId, e.EntityTypeName, e.EntityName, e.EntityTypeId)).ToList();

        var tags = ticket.Tags.Select(t => new TicketTagDto(t.Name, t.Value)).ToList();

        // The helper receives the raw payment entities, not the DTOs built above.
        var settlingChange = Domain.POS.PaymentChange.SettlingChange(ticket.Payments);

        // RowVersion is passed through so that a later update can be checked against the version
        // the caller read.
        return new TicketDto(
            ticket.Id, ticket.TenantId, ticket.BranchId, ticket.TicketNumber, ticket.DisplayNumber, state,
            ticket.CreatedByUserId, ticket.Subtotal, ticket.TotalTax, ticket.TotalDiscount, ticket.GrandTotal,
            ticket.TotalPaid, ticket.RemainingBalance, settlingChange, ticket.Currency, orderLines, payments, calculations, entityLinks, tags,
            ticket.CustomerId, ticket.CustomerName, ticket.SentToKitchenAt, ticket.TicketTypeId,
            ScheduledAt: ticket.Details.ScheduledAt,
            DeliveryAddress: ticket.Details.DeliveryAddress,
            RequiresCustomer: ticket.Details.RequiresCustomerSnapshot,
            RequiresAddress: ticket.Details.RequiresAddressSnapshot,
            RequiresScheduledAt: ticket.Details.RequiresScheduledAtSnapshot,
            DepartmentId: ticket.DepartmentId,
            EntryEntityLinkId: ticket.EntryEntityLinkId,
            RowVersion: ticket.RowVersion,
            RequiredEntityTypeIds: ticket.Details.RequiredEntityTypeIds);
    }
}
