using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Commands;

/// <summary>
/// Hard-deletes a printer. Refused when the printer is the default one or when print jobs reference it.
/// A <see cref="DbUpdateException"/> from a concurrent insert is translated into the same "has history"
/// error when print jobs now reference the printer.
/// </summary>
public class DeletePrinterCommandHandler : IRequestHandler<DeletePrinterCommand>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<DeletePrinterCommandHandler> _logger;

    public DeletePrinterCommandHandler(ICurrentTenantService tenant, ITenantDbContext db,
        ILogger<DeletePrinterCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task Handle(DeletePrinterCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Deleting printer {PrinterId} for tenant {TenantId}", request.Id, _tenant.TenantId);

        // The tenant filter makes another tenant's printer look absent, so it surfaces as not
        // found rather than leaking its existence.
        var printer = await _db.Printers
            .FirstOrDefaultAsync(p => p.Id == request.Id && p.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(Printer), request.Id);

        // The default check runs before the history query, so a default printer with jobs reports
        // PRINTER_IS_DEFAULT.
        if (printer.IsDefault)
        {
            throw new DomainException("PRINTER_IS_DEFAULT", "Cannot delete a default printer. Set another printer as default first.");
        }

        // Refuse when there is history.
        if (await _db.PrintJobs.AnyAsync(j => j.PrinterId == printer.Id, ct))
        {
            throw HasHistory();
        }

        // Unbind tills and clear routings / fallback pointers that reference this printer.
        var boundTerminals = await _db.Terminals
            .Where(t => t.TenantId == _tenant.TenantId && t.BoundPrinterId == printer.Id)
            .ToListAsync(ct);
        foreach (var terminal in boundTerminals)
        {
            terminal.BindPrinter(null);
        }

        // Routings are matched on printer id alone; the printer was already confirmed to belong to
        // this tenant.
        var routings = await _db.PrinterRoutings.Where(r => r.PrinterId == printer.Id).ToListAsync(ct);
        _db.PrinterRoutings.RemoveRange(routings);

        var fallbacks = await _db.Printers
            .Where(p => p.TenantId == _tenant.TenantId && p.FallbackPrinterId == printer.Id)
            .ToListAsync(ct);
        foreach (var other in fallbacks)
        {
            other.SetFallback(null);
        }

        _db.Printers.Remove(printer);

        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // A print job may have been added between the check and the delete.
            if (await HasJobsAsync(printer.Id))
            {
                throw HasHistory();
            }

            // Failures not explained by new print jobs are rethrown unchanged.
            throw;
        }

        _logger.LogInformation("Printer {PrinterId} deleted ({Tills} till(s) unbound, {Routings} routing(s) removed)",
            request.Id, boundTerminals.Count, routings.Count);
    }

    private async Task<bool> HasJobsAsync(Guid printerId)
    {
        // AsNoTracking keeps the query clear of the change tracker that still holds the failed
        // pending changes.
        return await _db.PrintJobs.AsNoTracking().AnyAsync(j => j.PrinterId == printerId, CancellationToken.None);
    }

    private static DomainException HasHistory()
    {
        return new DomainException("PRINTER_HAS_HISTORY", "This printer has print history and cannot be deleted. Deactivate it instead.");
    }
}
