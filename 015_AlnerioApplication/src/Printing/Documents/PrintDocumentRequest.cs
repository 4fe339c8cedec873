/*
 * Describes a request to print a ticket's document for a tenant and user, with optional terminal;
 * every parameter after TerminalId defaults to false or null when omitted.
 */
using System.Collections.Generic;

namespace Alnerio.Application.Printing.Documents;

public sealed record PrintDocumentRequest(
    System.Guid TenantId,
    System.Guid TicketId,
    System.Guid UserId,
    System.Guid? TerminalId,
    System.Guid? DocumentId = null,
    string? BootstrapKey = null,
    bool IsCopy = false,
    IReadOnlyCollection<System.Guid>? SentLineIds = null,
    bool OnDemand = false,
    bool OneCopyOnThisTill = false,
    int? ConfirmAboveJobs = null,
    bool KitchenVoid = false);
