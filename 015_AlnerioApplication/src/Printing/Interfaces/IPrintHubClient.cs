/*
 * Calls a connected print client receives: deliver a job, or cancel one by id.
 */
using Alnerio.Application.Printing.DTOs;

namespace Alnerio.Application.Printing.Interfaces;

public interface IPrintHubClient
{
    Task ReceivePrintJob(PrintJobMessage job);
    Task CancelPrintJob(Guid printJobId);
}
