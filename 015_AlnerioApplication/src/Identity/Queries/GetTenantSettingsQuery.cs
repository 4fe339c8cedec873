using Alnerio.Mediation;

namespace Alnerio.Application.Identity.Queries;

/// <summary>
/// IsSetupComplete is read together with SetupOutcome: a missing outcome means first run, while a
/// present outcome with setup incomplete means the wizard was skipped on purpose.
/// </summary>
public record TenantSettingsDto(
    string? Name,
    string? NameAr,
    string? Address,
    string? AddressAr,
    string? Phone,
    string? TaxId,
    string? LogoUrl,
    string? ReceiptFooter,
    string? ReceiptFooterAr,
    string? BaseCurrency,
    string? DefaultLanguage,
    bool RequireShiftForSales,
    // Setup-wizard survivability: the outcome the user chose.
    //   IsSetupComplete=false + no SetupOutcome = first-run (redirect, ADR 0001).
    //   IsSetupComplete=false + SetupOutcome set = deliberate skip (work, kiosk).
    bool IsSetupComplete,
    string? BusinessType,
    bool TelemetryOptIn,
    // Where the setup wizard persists its results.
    Setup.SetupOutcomeDto? SetupOutcome = null);

/// <summary>
/// This query carries no parameters, so the tenant must come from the request's context.
/// </summary>
public record GetTenantSettingsQuery : IRequest<TenantSettingsDto>;
