using Microsoft.EntityFrameworkCore;

using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Customers.Aggregates;
using Alnerio.Domain.POS.Aggregates;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// Projection essentielle du client pour le lookup POS (id + nom + adresse).
/// Evite de charger le graphe complet du Customer par ticket.
/// </summary>
public sealed record LinkedCustomer(Guid Id, string Name, string Address);

/// <summary>
/// Resolve un <see cref="Customer"/> saisi via le lookup POS l'attache au ticket
/// (<see cref="Ticket.LinkCustomer"/>) et y porte l'adresse du client sauf adresse
/// explicitement fournie. Helpers partages OpenTab (lookup direct) et CreateTicket
/// (snapshot deja resolu cote API) — perimetre Customers v1.
/// </summary>
public static class TicketCustomerLink
{
    /// <summary>
    /// Throws NotFoundException when no customer has this id, so callers never receive null.
    /// </summary>
    public static async Task<LinkedCustomer> ResolveAsync(
        ITenantDbContext db, Guid customerId, CancellationToken ct)
    {
        // Projects only id, name and address without tracking, so no full Customer graph is
        // loaded.
        var linked = await db.Customers
            .AsNoTracking()
            .Where(c => c.Id == customerId)
            .Select(c => new LinkedCustomer(c.Id, c.Name, c.Address))
            .FirstOrDefaultAsync(ct);
        return linked ?? throw new NotFoundException("Customer", customerId);
    }

    /// <summary>
    /// A null, empty or whitespace explicit address falls back to the customer's own address;
    /// otherwise the trimmed explicit one wins.
    /// </summary>
    public static void Apply(Ticket ticket, LinkedCustomer customer, string? explicitAddress)
    {
        ticket.LinkCustomer(customer.Id, customer.Name);
        var address = string.IsNullOrWhiteSpace(explicitAddress)
            ? customer.Address
            : explicitAddress.Trim();
        ticket.SetDeliveryAddress(address);
    }

    /// <summary>
    /// Copie un snapshot client deja resolu (resolution faite cote API pour
    /// CreateTicket) sur un ticket.
    /// </summary>
    public static void CopySnapshot(
        Ticket target, Guid? customerId, string? customerName, string? deliveryAddress)
    {
        // With no customer id, the ticket's customer link is left untouched; a missing name
        // becomes an empty string.
        if (customerId is Guid id)
            target.LinkCustomer(id, customerName ?? string.Empty);

        // A blank address never overwrites the ticket's existing delivery address; a non-blank one
        // is applied untrimmed.
        if (!string.IsNullOrWhiteSpace(deliveryAddress))
            target.SetDeliveryAddress(deliveryAddress);
    }
}
