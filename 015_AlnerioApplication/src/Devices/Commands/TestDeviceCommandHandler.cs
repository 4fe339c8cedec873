using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.Services;
using Alnerio.Devices.Abstractions;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Devices.Commands;

/// <summary>
/// Runs a device test. Only DeviceType=Printer is supported.
/// The printer is read from the tenant database. The test itself is sent through the
/// registry to the till app that hosts the printer.
/// </summary>
public sealed class TestDeviceCommandHandler(
    IDeviceHostRegistry registry,
    ITenantDbContext db,
    ICurrentTenantService tenant) : IRequestHandler<TestDeviceCommand, DeviceTestResult>
{
    /// <summary>
    /// Runs the printer check again so a command that bypasses validation still fails here before
    /// any database read.
    /// </summary>
    public async Task<DeviceTestResult> Handle(TestDeviceCommand req, CancellationToken ct)
    {
        // Printer-only.
        if (req.DeviceType != "Printer")
            throw new InvalidOperationException($"Phase 1 only supports DeviceType=Printer; got {req.DeviceType}");

        // One read of the printer, scoped to the current tenant.
        var printer = await db.Printers.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == req.DeviceId && p.TenantId == tenant.TenantId, ct)
        ?? throw new NotFoundException("Printer", req.DeviceId);

        // Deactivated printers can't be tested.
        if (!printer.IsActive)
        {
            // An inactive printer gives a normal failed result, not an
            // exception, so the caller can show the message.
            return new DeviceTestResult(Success: false, ElapsedMs: 0, ErrorCode: "PRINTER_INACTIVE",
                ErrorDetail: $"Printer '{printer.Name}' is deactivated. Reactivate it before " +
                         "running a device test.");
        }

        // Use the origin-qualified host id. It keeps two tills' same-named printers
        // reachable.
        var targetHostId = DeviceHostIds.ForPrinter(printer.HostId);
        // A missing host is reported as HOST_OFFLINE rather than 404. The printer exists, but its
        // till is not reachable right now.
        var host = registry.GetForTenant(targetHostId, tenant.TenantId);
        if (host is null)
            return new DeviceTestResult(Success: false, ElapsedMs: 0, ErrorCode: "HOST_OFFLINE",
                ErrorDetail: $"No print host is connected for this printer (host '{targetHostId}'). " +
                         "Make sure the till app on that PC is open and connected.");

        // Connection details come from the stored printer, never from the request; the caller
        // supplies only the id and action.
        var testReq = new DeviceTestRequest(
            printer.Id, "Printer", req.Action,
            printer.ConnectionKind, printer.ConnectionTarget, printer.PrintMode.ToString());
        return await host.TestAsync(testReq, ct);
    }
}
