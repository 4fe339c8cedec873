/*
 * Request record holding status group and state ids, plus an optional expected state id, reason
 * and drawer terminal id.
 */
namespace Alnerio.Api.Endpoints;

public record SetTicketStatusRequest(Guid StatusGroupId, Guid StatusStateId, Guid? ExpectedStatusStateId, string? Reason = null, Guid? DrawerTerminalId = null);
