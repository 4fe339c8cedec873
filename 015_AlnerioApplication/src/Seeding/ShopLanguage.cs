using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Seeding;

/// <summary>
/// Resolves a shop's working language so the first-run seed can name the rows it
/// creates in the language customers will actually read on receipts.
/// </summary>
public static class ShopLanguage
{
    /// <summary>
    /// True when the code names English. Tolerates a region suffix so it covers
    /// codes such as "en-US" and the bare "en" alike.
    /// </summary>
    public static bool IsEnglish(string? defaultLanguage)
        => defaultLanguage is not null && defaultLanguage.StartsWith("en", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the tenant's chosen default language, falling back to Arabic when none
    /// is set.
    /// </summary>
    public static async Task<bool> IsEnglishAsync(ITenantDbContext db, Guid tenantId, CancellationToken ct)
    {
        // Takes the first settings row for the tenant; with no row the value is null and the shop
        // counts as Arabic.
        var settings = await db.TenantSettings.AsNoTracking()
            .Where(s => s.TenantId == tenantId)
            .Select(s => s.DefaultLanguage)
            .FirstOrDefaultAsync(ct);
        // Any code that does not start with "en", including null, yields false, that is, Arabic.
        return IsEnglish(settings);
    }

    /// <summary>"Table 1" for English shops, "طاولة 1" for Arabic ones.</summary>
    public static string TableName(bool english, int number)
        => english ? $"Table {number}" : $"طاولة {number}";
}
