namespace Alnerio.Application.Identity.DTOs;

/// <summary>
/// One resolved reference carried alongside an audit log entry. <c>Kind</c> is the
/// payload key the SPA matches when enriching a row (e.g. <c>shiftId</c>,
/// <c>branchId</c>, <c>recordsGroupId</c>); <c>NameAr</c>/<c>NameEn</c> are the
/// human-readable names the UI surfaces. Ad-hoc groups (which lack Ar/En) carry
/// the same value resolved from their <c>Description</c> into both fields.
/// </summary>
public record AuditReferenceDto(string Kind, string NameAr, string NameEn);
