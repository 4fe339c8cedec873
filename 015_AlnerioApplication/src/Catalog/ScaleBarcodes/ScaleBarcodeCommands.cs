/*
 * Defines requests to create, edit and toggle scale-barcode rules, each answered with the rule's
 * DTO and marked, through interfaces, as needing settings:manage and as auditable. The helper
 * class maps a rule entity to that DTO and rejects a prefix that another active rule of the same
 * tenant already uses.
 */
using Alnerio.Mediation;

using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog;
using Alnerio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.ScaleBarcodes;

/// <summary>Creates a new scale-barcode parsing rule.</summary>
public sealed record CreateScaleBarcodeRuleCommand(
    string Name,
    string Prefix,
    int CodeLength,
    ScaleValueKind ValueKind,
    int ValueLength,
    int ValueDecimals,
    int SortOrder = 0) : IRequest<ScaleBarcodeRuleDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Implemented explicitly, so the permission string is reachable only through
    /// IRequirePermission and is not a public record member.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}

/// <summary>Updates an existing scale-barcode rule.</summary>
public sealed record UpdateScaleBarcodeRuleCommand(
    Guid Id,
    string Name,
    string Prefix,
    int CodeLength,
    ScaleValueKind ValueKind,
    int ValueLength,
    int ValueDecimals,
    int SortOrder = 0) : IRequest<ScaleBarcodeRuleDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

/// <summary>Activates or deactivates a scale-barcode rule.</summary>
public sealed record SetScaleBarcodeRuleActiveCommand(Guid Id, bool IsActive)
    : IRequest<ScaleBarcodeRuleDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}

internal static class ScaleBarcodeRuleMapping
{
    public static ScaleBarcodeRuleDto ToDto(this ScaleBarcodeRule r) =>
        new(r.Id, r.Name, r.Prefix, r.CodeLength, r.ValueKind, r.ValueLength, r.ValueDecimals, r.IsActive, r.SortOrder);

    /// <summary>Ensures no other active rule of the tenant already uses this prefix.</summary>
    public static async Task EnsurePrefixFreeAsync(ITenantDbContext db, Guid tenantId, string prefix, Guid? self, CancellationToken ct)
    {
        // Trimming means " 21 " is checked as "21", and the trimmed value is also what the error
        // message and details report.
        var p = prefix.Trim();
        // Only active rules of this tenant count, so an inactive rule may share the prefix; a
        // non-null self skips that rule's own row, so an update can keep its prefix.
        var taken = await db.ScaleBarcodeRules.AsNoTracking()
            .AnyAsync(r => r.TenantId == tenantId && r.IsActive && r.Prefix == p && (self == null || r.Id != self), ct);
        if (taken)
            throw new DomainException("SCALE_RULE_PREFIX_TAKEN", $"Another active scale layout already starts with {p}.") { Details = new { Prefix = p } };
    }
}
