/*
 * Declares the setup-completion request sent through the mediator, with trailing language,
 * serving-mode and table-count answers defaulting to null so callers may omit them, and marks it
 * through its interfaces as permission-checked and auditable.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.Queries;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Domain.Customers.Entities;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

// Terminal setup-wizard step: carries every wizard answer and yields the saved
// tenant settings snapshot.
public record CompleteTenantSetupCommand(
    string BusinessType,
    string BusinessNameAr,
    string BusinessNameEn,
    string? Phone,
    string? Address,
    string? TaxId,
    string? LogoUrl,
    string? ReceiptFooterAr,
    string? ReceiptFooterEn,
    bool SeedSampleData,
    bool TelemetryOptIn,
    string? Language = null,
    IReadOnlyList<string>? ServingModes = null,
    int? TableCount = null) : IRequest<TenantSettingsDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Implemented explicitly, so this fixed permission string is reachable only through an
    /// IRequirePermission reference and is not a public property of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}
