using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Services;

/// <summary>
/// Brand data for a receipt, resolved from <c>TenantSettings</c> (branding) and
/// <c>TenantMetadata</c> (legal name).
/// </summary>
public sealed record ReceiptBranding(
    string? BusinessName,
    string? BranchName,
    string? BranchAddress,
    string? BranchPhone,
    string? TaxId,
    string? ReceiptFooter,
    string? LogoUrl)
{
    /// <summary>
    /// Pulls the tenant-level branding row and falls back to <c>TenantMetadata.Name</c>
    /// when none has been configured. Blank fields come back as null.
    /// </summary>
    public static async Task<ReceiptBranding> LoadAsync(
        ITenantDbContext db,
        Guid tenantId,
        Guid? branchId,
        CancellationToken ct)
    {
        // The projection loads only the printed columns; a tenant without a settings row yields
        // null, which the ?. accesses below turn into null fields.
        var settings = await db.TenantSettings.AsNoTracking()
            .Where(s => s.TenantId == tenantId)
            .Select(s => new
            {
                s.BusinessName,
                s.BusinessNameAr,
                s.Address,
                s.AddressAr,
                s.Phone,
                s.TaxId,
                s.LogoUrl,
                s.ReceiptFooter,
                s.ReceiptFooterAr
            })
            .FirstOrDefaultAsync(ct);

        // The Ar field is listed first, so a non-blank Arabic name wins over the other name; a
        // blank one falls through to it.
        var businessName = FirstNonBlank(settings?.BusinessNameAr, settings?.BusinessName);

        if (string.IsNullOrWhiteSpace(businessName))
        {
            // Branding row may not exist yet for fresh tenants — fall back to the
            // tenant's display Name so the receipt never opens with a blank.
            var displayName = await db.TenantMetadata.AsNoTracking()
                .Where(t => t.TenantId == tenantId)
                .Select(t => t.Name)
                .FirstOrDefaultAsync(ct);
            // FirstNonBlank maps a null or whitespace display name to null, so BusinessName may
            // still be null when neither source has a usable value.
            businessName = FirstNonBlank(displayName);
        }

        string? branchName = null;
        if (branchId.HasValue)
        {
            // An id that matches no branch leaves branchName null instead of throwing.
            branchName = await db.Branches.AsNoTracking()
                .Where(b => b.Id == branchId.Value)
                .Select(b => b.Name)
                .FirstOrDefaultAsync(ct);
        }

        return new ReceiptBranding(
            BusinessName: businessName,
            BranchName: FirstNonBlank(branchName),
            BranchAddress: FirstNonBlank(settings?.AddressAr, settings?.Address),
            BranchPhone: FirstNonBlank(settings?.Phone),
            TaxId: FirstNonBlank(settings?.TaxId),
            ReceiptFooter: FirstNonBlank(settings?.ReceiptFooterAr, settings?.ReceiptFooter),
            LogoUrl: FirstNonBlank(settings?.LogoUrl));
    }

    /// <summary>
    /// Returns the first argument that is neither null nor whitespace, or null when all are blank,
    /// so "  " never reaches the receipt.
    /// </summary>
    private static string? FirstNonBlank(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
}
