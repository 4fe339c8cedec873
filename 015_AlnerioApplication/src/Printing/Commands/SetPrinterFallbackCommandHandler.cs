using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Commands;

/// <summary>Sets or clears a printer's fallback printer. The fallback must exist, be another printer, be
/// switched on and serve the same branch. Neither side may be a label printer, and fallbacks don't chain.</summary>
public class SetPrinterFallbackCommandHandler(ITenantDbContext db, ICurrentTenantService tenant)
    : IRequestHandler<SetPrinterFallbackCommand, PrinterDto>
{
    public async Task<PrinterDto> Handle(SetPrinterFallbackCommand request, CancellationToken ct)
    {
        // Read-then-write: a no-op update locks the rows involved, in id order, before they're read, so the
        // validity checks below and the save stay one transaction. An ambient transaction is joined, not
        // committed here. The update filters by id and tenant only.
        var tx = db.Database.CurrentTransaction is null
            ? await db.Database.BeginTransactionAsync(ct)
            : null;
        // Disposing an uncommitted transaction rolls it back, so a thrown validation error undoes
        // the lock-only updates too. When tx is null, nothing here is disposed.
        await using var _ = tx;

        // Clearing the fallback leaves only the printer's own id. Distinct keeps a self-pointing
        // request from locking the same row twice, and Order fixes the lock order so two handlers
        // working on the same pair can't deadlock.
        var uids = new[] { request.PrinterId, request.FallbackPrinterId ?? request.PrinterId }.Distinct().Order();

        foreach (var id in uids)
            await db.Printers.Where(p => p.Id == id && p.TenantId == tenant.TenantId)
                .ExecuteUpdateAsync(u => u.SetProperty(p => p.IsActive, p => p.IsActive), ct);

        var printer = await db.Printers.FirstOrDefaultAsync(p => p.Id == request.PrinterId && p.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Printer), request.PrinterId);

        if (request.FallbackPrinterId is { } fallbackId)
        {
            var fallback = await db.Printers.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == fallbackId && p.TenantId == tenant.TenantId, ct);

            // No chains: a printer that already backs up another one can't get a fallback of its own.
            var taken = await db.Printers.AsNoTracking().AnyAsync(
                p => p.TenantId == tenant.TenantId && p.FallbackPrinterId == printer.Id && p.Id != printer.Id, ct);

            // Checks run in this order and only the first failing reason is reported. A missing
            // fallback is reported rather than thrown as not found.
            var reason = fallback is null
                ? "the fallback printer does not exist"
                : fallback.Id == printer.Id ? "a printer cannot be its own fallback"
                : !fallback.IsActive ? "the fallback printer is switched off"
                : fallback.BranchId != printer.BranchId ? "the fallback printer serves another branch"
                : (printer.PrinterType == "Label" || fallback.PrinterType == "Label") ? "a label printer cannot take or give another printer's tickets"
                : fallback.FallbackPrinterId is not null ? "the fallback printer has a fallback of its own"
                : taken ? "this printer is another printer's fallback"
                : null;

            if (reason is not null)
                throw new DomainException("PRINTER_FALLBACK_INVALID",
                    $"That fallback cannot be used: {reason}.");
        }

        // Reached with a null id too, which clears the fallback without any checks.
        printer.SetFallback(request.FallbackPrinterId);
        await db.SaveChangesAsync(ct);
        if (tx is not null) await tx.CommitAsync(ct);
        // Loaded after the commit, so the usability data used for the result already reflects the
        // new fallback.
        var targets = await PrinterUsability.LoadAsync(db, tenant.TenantId, ct);
        return PrinterDtoMapping.ToDto(printer, targets);
    }
}
