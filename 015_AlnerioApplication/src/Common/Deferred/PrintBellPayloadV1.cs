/*
 * Holds the deferred print-bell data and exposes its required ticket as the nullable TicketId
 * member.
 */
using System;
using System.Collections.Generic;

namespace Alnerio.Application.Common.Deferred;

public sealed record PrintBellPayloadV1(
    DeferredScope Scope,
    Guid TicketGuid,
    string Mode,
    string DocumentName,
    IReadOnlyList<DeferredPrintProblem> Problems) : IDeferredPayload
{
    public Guid? TicketId => TicketGuid;
}
