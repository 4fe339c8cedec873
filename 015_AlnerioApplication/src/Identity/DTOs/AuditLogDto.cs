using System;
using System.Collections.Generic;

namespace Alnerio.Application.Identity.DTOs;

/// <summary>
/// Action is persisted in English so the aggregated report in
/// <c>ActivityAuditDashboard</c> can group by exact action name regardless
/// of the locale the admin viewed the row in. The SPA localizes <see cref="Action"/>
/// back to the operator's language at boundary time for display.
/// <c>References</c> carries the human-readable Arabic/English names of any
/// shift/branch/records-group the entry references so customer-facing prints
/// can render names alongside (or instead of) opaque GUIDs. Headless rows
/// (no entity reference recorded) get an empty dictionary.
/// </summary>
public record AuditLogDto(
    long Id,
    Guid UserId,
    string UserName,
    string Action,
    string? Payload,
    DateTime Timestamp,
    IReadOnlyDictionary<string, AuditReferenceDto> References);
