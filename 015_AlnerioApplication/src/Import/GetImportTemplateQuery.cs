/*
 * Builds the item import template workbook for the current tenant. The language is Arabic unless
 * "en" was asked for. Extra inventory or lots sheets depend on the tenant's business type and on
 * the Inventory feature. The unit and category lists come from tenant-scoped, read-only queries.
 * These pieces go to the workbook builder, and the result is named for the chosen language.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Import;

public sealed record GetImportTemplateQuery(string Kind, string Lang) : IRequest<ImportTemplateFile>, IRequireAnyPermission
{
    string IRequirePermission.RequiredPermission => "catalog:view";
    IReadOnlyList<string> IRequireAnyPermission.AnyOfPermissions =>
        [ "catalog:view", "inventory:view", "inventory:receive" ];
}

public sealed class GetImportTemplateQueryHandler : IRequestHandler<GetImportTemplateQuery, ImportTemplateFile>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly IFeatureStatus _features;
    private readonly IImportWorkbook _workbook;

    public GetImportTemplateQueryHandler(ITenantDbContext db, ICurrentTenantService tenant, IFeatureStatus features, IImportWorkbook workbook) =>
        (_db, _tenant, _features, _workbook) = (db, tenant, features, workbook);

    public async Task<ImportTemplateFile> Handle(GetImportTemplateQuery request, CancellationToken ct)
    {
        ImportKinds.Ensure(request.Kind);
        var tid = _tenant.TenantId;
        // Only "en" in any letter case gives English. "EN" gives English, while "fr", an empty
        // string or null all give Arabic, because string.Equals with null returns false.
        var arabic = !string.Equals(request.Lang, "en", StringComparison.OrdinalIgnoreCase);
        var businessType = await _db.TenantSettings.AsNoTracking().Where(s => s.TenantId == tid).Select(s => s.BusinessType).FirstOrDefaultAsync(ct);
        // The feature check runs only for the four food business types, since && short-circuits.
        // With no settings row, businessType is null, so neither extra sheet is added.
        var inventorySheets = businessType is "fnb" or "restaurant" or "cafe" or "bakery" && await _features.IsOnAsync("Inventory", ct);
        // Pharmacy tenants get the lots sheet instead, and only when Inventory is on. No business
        // type gets both sheets.
        var lotsSheet = businessType == "pharmacy" && await _features.IsOnAsync("Inventory", ct);
        // Units are ordered by group and then by English name, even when the Arabic name is what
        // gets listed.
        var units = await _db.UnitsOfMeasurement.AsNoTracking().Where(u => u.TenantId == tid).OrderBy(u => u.GroupName).ThenBy(u => u.Name).Select(u => arabic ? u.NameAr : u.Name).ToListAsync(ct);
        // A caller admitted only through an inventory permission gets an empty category list and
        // no query. Categories are sorted by the name shown in the chosen language.
        var categories = !_tenant.HasPermission("catalog:view") ? new List<string>() : await _db.Categories.AsNoTracking().Where(c => c.TenantId == tid && c.IsActive).Select(c => arabic ? c.NameAr : c.NameEn).OrderBy(name => name).ToListAsync(ct);
        var contents = _workbook.BuildTemplate(new ImportTemplateRequest(
            arabic ? "ar" : "en", inventorySheets, units, categories, lotsSheet));
        return new ImportTemplateFile(
            arabic ? "قالب-استيراد-الأصناف.xlsx" : "items-import-template.xlsx", contents);
    }
}
