using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.POS.Entities;

/// <summary>
/// One tax or service line on a ticket. SortOrder gives the order of display and calculation.
/// </summary>
public class TicketCalculation : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid TicketId { get; private set; }
    public Guid CalculationTypeId { get; private set; }
    public string NameAr { get; private set; } = string.Empty;
    public string NameEn { get; private set; } = string.Empty;
    /// <summary>
    /// The internal setter lets the ticket update the amount later without the rounding the
    /// constructor applies.
    /// </summary>
    public decimal Amount { get; internal set; }
    public string Currency { get; private set; } = "EGP";
    public bool IsTax { get; private set; }
    public int SortOrder { get; private set; }
    // The rate (e.g. 0.14) used to compute Amount, kept as a snapshot so a ticket can explain what it charged.
    // Null for fixed-amount charges which have no rate. Set once at creation and never recomputed.
    public decimal? Rate { get; private set; }

    // Needed by EF Core
    private TicketCalculation() { }

    internal TicketCalculation(Guid tenantId, Guid ticketId, Guid calculationTypeId,
        string nameAr, string nameEn, decimal amount, string currency, bool isTax, int sortOrder,
        decimal? rate = null)
    {
        TenantId = tenantId;
        TicketId = ticketId;
        CalculationTypeId = calculationTypeId;
        NameAr = nameAr;
        NameEn = nameEn;
        // Rounded half away from zero to two places, so 1.005 becomes 1.01.
        Amount = Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        Currency = currency;
        IsTax = isTax;
        SortOrder = sortOrder;
        Rate = rate;
    }
}
