/*
 * A single cash-in or cash-out record tied to a tenant and a shift, stamped with its UTC creation
 * time. The constructor is internal, so code outside the assembly creates movements through
 * Shift.AddCashMovement, which checks the type and amount. The constructor itself checks nothing,
 * and the private parameterless constructor is for EF Core.
 */
using Alnerio.Domain.Common;

namespace Alnerio.Domain.Shifts.Entities;

public class CashMovement : Entity, Common.Interfaces.ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid ShiftId { get; private set; }
    public string Type { get; private set; } = string.Empty;
    public decimal Amount { get; private set; }
    public string Reason { get; private set; } = string.Empty;
    public Guid CreatedByUserId { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public Guid? TerminalId { get; private set; }

    private CashMovement() { }

    internal CashMovement(
        Guid tenantId,
        Guid shiftId,
        string type,
        decimal amount,
        string reason,
        Guid createdByUserId,
        Guid? terminalId = null)
    {
        TenantId = tenantId;
        ShiftId = shiftId;
        Type = type;
        Amount = amount;
        Reason = reason;
        CreatedByUserId = createdByUserId;
        CreatedAt = DateTime.UtcNow;
        TerminalId = terminalId;
    }
}
