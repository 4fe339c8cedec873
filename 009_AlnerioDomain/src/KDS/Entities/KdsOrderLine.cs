namespace Alnerio.Domain.KDS.Entities;

using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

// Leaf entity (AD-2 — no independent RowVersion; ETag lives on KdsTicket).
public class KdsOrderLine : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid KdsTicketId { get; private set; }
    public Guid? OrderLineId { get; private set; }
    // Order-time arabic product name snapshot (mirrors OrderLine.ProductNameAr) so the KDS
    // card never falls back to an English product name in an Arabic UI.
    public string ProductNameAr { get; private set; } = string.Empty;
    /// <summary>
    /// Left null when the caller passes none; unlike the Arabic name it has no empty-string
    /// default, so readers must handle null.
    /// </summary>
    public string ProductNameEn { get; private set; }
    public decimal Quantity { get; private set; }
    // Order-time unit snapshot (OrderLine.UnitCode) so the KDS card can show the right
    // per-line unit.
    public string UnitCode { get; private set; } = "EA";
    /// <summary>
    /// Defaults to an empty JSON array; Create only overwrites it when a non-null value is passed,
    /// so it never becomes null.
    /// </summary>
    public string ModifiersJson { get; private set; } = "[]";
    // Order-time customizations snapshot (OrderLine.Customizations) — the kitchen reads
    // these from the ticket, so the KDS payload is self-sufficient (no order lookup
    // needed at print/display time). Null/"[]" means no customizations.
    public string? CustomizationsJson { get; private set; }
    public string? Notes { get; private set; }
    public int SortOrder { get; private set; }
    public bool IsVoided { get; private set; }

    private KdsOrderLine() { }
    private KdsOrderLine(Guid id) : base(id) { }

    public static KdsOrderLine Create(
        Guid tenantId,
        Guid kdsTicketId,
        Guid? orderLineId,
        string productNameAr,
        string? productNameEn,
        decimal quantity,
        string? modifiersJson,
        string? notes,
        int sortOrder,
        Guid? id = null,
        string? customizationsJson = null,
        string unitCode = "EA")
    {
        // Without an id the parameterless constructor runs and the base entity decides the id; a
        // supplied id lets the caller fix it up front.
        var line = id.HasValue ? new KdsOrderLine(id.Value) : new KdsOrderLine();
        line.TenantId = tenantId;
        line.KdsTicketId = kdsTicketId;
        line.OrderLineId = orderLineId;
        line.ProductNameAr = productNameAr;
        line.ProductNameEn = productNameEn;
        line.Quantity = quantity;
        // Taken as given; an explicit null here would replace the "EA" default, unlike
        // ModifiersJson.
        line.UnitCode = unitCode;
        if (modifiersJson is not null) line.ModifiersJson = modifiersJson;
        line.CustomizationsJson = customizationsJson;
        line.Notes = notes;
        line.SortOrder = sortOrder;
        line.IsVoided = false;
        return line;
    }

    // Moves this line onto another KDS ticket (used when a ticket is split).
    public void MoveToCard(Guid kdsTicketId) => KdsTicketId = kdsTicketId;

    /// <summary>
    /// One-way: nothing here clears the flag again, and voiding a line does not touch the owning
    /// ticket's state.
    /// </summary>
    public void MarkVoided() => IsVoided = true;
}
