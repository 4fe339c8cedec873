using Alnerio.Domain.Printing.Entities;

namespace Alnerio.Application.Printing.Services;

/// <param name="HostOffline">The connected host could not be reached.</param>
public sealed record ReceiptPrintResult(
    ReceiptPrintOutcome Outcome,
    IReadOnlyList<PrintJob> Jobs,
    bool HostOffline = false);
