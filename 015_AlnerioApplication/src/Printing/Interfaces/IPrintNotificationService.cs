/*
 * Sends one print job to a terminal, named by a string, within a tenant.
 */
using Alnerio.Application.Printing.DTOs;

namespace Alnerio.Application.Printing.Interfaces;

public interface IPrintNotificationService
{
    Task SendPrintJobAsync(Guid tenantId, string terminalId, PrintJobMessage job, CancellationToken ct);
}
