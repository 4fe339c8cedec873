/*
 * Sends a print job over SignalR to one terminal's group, whose name is built from the tenant id
 * and the terminal id.
 */
using Microsoft.AspNetCore.SignalR;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Application.Printing.Interfaces;

namespace Alnerio.Infrastructure.Services;

/// <summary>
/// SignalR implementation of <see cref="IPrintNotificationService"/>. Addresses the
/// terminal's group <c>terminal:{tenantId}:{terminalId}</c> on the strongly-typed
/// PrintHub.
/// </summary>
public class PrintNotificationService<THub> : IPrintNotificationService
    where THub : Hub<IPrintHubClient>
{
    private readonly IHubContext<THub, IPrintHubClient> _hubContext;

    public PrintNotificationService(IHubContext<THub, IPrintHubClient> hubContext)
    {
        _hubContext = hubContext;
    }

    public async Task SendPrintJobAsync(Guid tenantId, string terminalId, PrintJobMessage job, CancellationToken ct)
    {
        // terminalId is a free-form string placed into the group name unchanged, so it has to
        // match exactly the text the terminal joined with.
        var group = $"terminal:{tenantId}:{terminalId}";
        await _hubContext.Clients.Group(group).ReceivePrintJob(job);
    }
}
