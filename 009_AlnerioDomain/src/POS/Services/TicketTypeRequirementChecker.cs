using Alnerio.Domain.POS.Aggregates;

namespace Alnerio.Domain.POS.Services;

/// <summary>
/// Projeção de aceite sob as políticas de entrada do TicketType (TD-014): devolve os nomes
/// externos dos campos obrigatórios ausentes no carrinho, contra o snapshot congelado em
/// <see cref="Ticket"/>. Fonte única do check compartilhado pelo fechamento.
/// </summary>
public static class TicketTypeRequirementChecker
{
    public const string FieldCustomer = "customerId";
    public const string FieldAddress = "deliveryAddress";
    public const string FieldScheduledAt = "scheduledAt";

    public static IReadOnlyList<string> Check(Ticket ticket)
    {
        var missing = new List<string>();
        // Checks against the frozen snapshot, so a later change to the TicketType does not change
        // what is required.
        if (ticket.Details.RequiresCustomerSnapshot && ticket.CustomerId is null)
            missing.Add(FieldCustomer);
        // An address made only of whitespace counts as missing.
        if (ticket.Details.RequiresAddressSnapshot && string.IsNullOrWhiteSpace(ticket.Details.DeliveryAddress))
            missing.Add(FieldAddress);
        if (ticket.Details.RequiresScheduledAtSnapshot && ticket.Details.ScheduledAt is null)
            missing.Add(FieldScheduledAt);
        // Empty when nothing is missing. Items keep the order customer, address, schedule.
        return missing;
    }
}
