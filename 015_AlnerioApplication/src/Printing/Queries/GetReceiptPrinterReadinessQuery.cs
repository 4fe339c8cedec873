using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Queries;

/// <summary>Cheap, tenant-scoped "can this sale have a paper receipt?" check.</summary>
public record GetReceiptPrinterReadinessQuery : IRequest<ReceiptPrinterReadinessDto>;

/// <param name="PrintingEnabled">Tenant Settings → Printing/Hardware "Enable printing".</param>
/// <param name="HasActiveReceiptPrinter">At least one active Receipt printer, any host.</param>
/// <param name="ReceiptHostOnline">
/// Heartbeat liveness of a receipt printer's host; null when there is no receipt
/// printer. Best-effort only — a receipt can still be queued while offline and
/// prints when the host reconnects.
/// </param>
public record ReceiptPrinterReadinessDto(
    bool PrintingEnabled,
    bool HasActiveReceiptPrinter,
    bool? ReceiptHostOnline);
