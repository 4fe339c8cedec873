using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Printing.Enums;

namespace Alnerio.Domain.Printing.Entities;

public class PrinterRouting : Entity, ITenantScoped
{
    /// <summary>Special printer id that represents the sending terminal itself (used for slip printers). Sent as a string in tickets.</summary>
    public static readonly Guid SendingTillPrinterId = Guid.Empty;

    public Guid TenantId { get; set; }

    public Guid PrinterId { get; private set; }
    public Guid CategoryId { get; private set; }
    public PrintFormat PrintFormat { get; private set; }
    public DateTime CreatedAt { get; private set; }

    private PrinterRouting() { }
    private PrinterRouting(Guid id) : base(id) { }

    public static PrinterRouting Create(Guid tenantId, Guid printerId, Guid categoryId, PrintFormat printFormat, Guid? id = null)
    {
        var routing = id.HasValue ? new PrinterRouting(id.Value) : new PrinterRouting();
        routing.TenantId = tenantId;
        routing.PrinterId = printerId;
        routing.CategoryId = categoryId;
        routing.PrintFormat = printFormat;
        routing.CreatedAt = DateTime.UtcNow;
        return routing;
    }

    /// <summary>
    /// "Print only slips on sending terminal": one routing for a category,
    /// whole ticket, **receipt** format, to <see cref="SendingTillPrinterId"/>.
    /// </summary>
    public static PrinterRouting CreateSlipOnSendingTill(Guid tenantId, Guid categoryId, Guid? id = null)
        => Create(tenantId, SendingTillPrinterId, categoryId, PrintFormat.Receipt, id);

    public void ChangeFormat(PrintFormat printFormat)
        => PrintFormat = printFormat;
}
