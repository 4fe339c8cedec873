/*
 * Reports whether receipt printing is ready for the current tenant. It checks three things:
 * whether the Printing feature flag is on, whether an active receipt printer exists, and, when
 * that can be known, whether the printer's host is connected right now. The flag read and the
 * branch-scoped existence check run first. Only when both pass and a branch is set does the
 * handler resolve the specific printer through ReceiptPrinterResolver and ask the host registry
 * about its terminal host.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.Services;
using Alnerio.Application.Printing.Routing;
using Alnerio.Devices.Abstractions;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Queries;

public class GetReceiptPrinterReadinessQueryHandler : IRequestHandler<GetReceiptPrinterReadinessQuery, ReceiptPrinterReadinessDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IDeviceHostRegistry _hosts;

    public GetReceiptPrinterReadinessQueryHandler(ICurrentTenantService tenant, ITenantDbContext db, IDeviceHostRegistry hosts)
    {
        _tenant = tenant;
        _db = db;
        _hosts = hosts;
    }

    public async Task<ReceiptPrinterReadinessDto> Handle(GetReceiptPrinterReadinessQuery request, CancellationToken ct)
    {
        // A missing flag row makes FirstOrDefaultAsync return false, so printing counts as
        // disabled unless a row enables it.
        var featureEnabled = await _db.FeatureFlags.AsNoTracking()
            .Where(f => f.TenantId == _tenant.TenantId && f.FeatureName == "Printing")
            .Select(f => f.IsEnabled)
            .FirstOrDefaultAsync(ct);

        var printers = _db.Printers.AsNoTracking()
            .Where(p => p.TenantId == _tenant.TenantId
                     && p.PrinterType == "Receipt"
                     && p.IsActive);
        // With no current branch, the check spans every branch of the tenant.
        if (_tenant.BranchId is Guid branchFilter)
        {
            printers = printers.Where(p => p.BranchId == branchFilter);
        }

        var configured = await printers.AnyAsync(ct);

        // Stays null (unknown) unless a resolved printer sits on a terminal host.
        bool? onlineNow = null;
        if (featureEnabled && configured && _tenant.BranchId is Guid branchId)
        {
            Printer? printer = await ReceiptPrinterResolver.ResolveAsync(_db, _tenant.TenantId, branchId, _tenant.TerminalId, ct);
            if (printer is null)
            {
                // The resolver's choice overrides the existence check, so readiness reflects the
                // printer this terminal would actually use.
                configured = false;
            }
            else if (DeviceHostIds.IsTerminal(printer.HostId, out _))
            {
                onlineNow = _hosts.GetForTenant(DeviceHostIds.ForPrinter(printer.HostId), _tenant.TenantId) is not null;
            }
        }

        return new ReceiptPrinterReadinessDto(featureEnabled, configured, onlineNow);
    }
}
