using Alnerio.Domain.POS.Aggregates;

namespace Alnerio.Application.POS.Queries;

/// <summary>Extensions for reading sold tickets from the tenant database.</summary>
public static class SoldTickets
{
    /// <summary>Scopes tickets to closed/paid ones sold within [from, toExclusive).</summary>
    public static IQueryable<Ticket> SoldBetween(
        this IQueryable<Ticket> tickets,
        Application.Common.Interfaces.ITenantDbContext db,
        DateTime from,
        DateTime toExclusive)
        => tickets
            .Where(t => t.State == "Closed" ||
                        t.State == "Paid")
            .Where(t => t.SoldAt >= from && t.SoldAt < toExclusive);

    /// <summary>Projects a scoped ticket query into the <see cref="SoldMoment"/> shape.</summary>
    public static IQueryable<SoldMoment> Moments(
        this IQueryable<Ticket> soldTickets,
        Application.Common.Interfaces.ITenantDbContext db)
        => soldTickets.Select(t => new SoldMoment(t.SoldAt, t.GrandTotal));
}

/// <summary>One sold ticket: when it was sold and its grand total.</summary>
public sealed record SoldMoment(DateTime? SoldAt, decimal GrandTotal);
