using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Export;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Export;

/// <summary>Downloads the full product catalogue as CSV (migration parity).</summary>
public sealed record ExportProductsQuery(DateOnly? From = null, DateOnly? To = null) : IRequest<CsvFileDto>, IRequirePermission
{
    /// <summary>
    /// Export is gated by the same permission as the shifts export.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:export";
}

/// <summary>
/// Date range is accepted for contract/migration parity but the catalogue
/// is exported in full.
/// </summary>
public sealed class ExportProductsQueryHandler : IRequestHandler<ExportProductsQuery, CsvFileDto>
{
    /// <summary>
    /// Fourteen columns. Every row built below must keep this order and count.
    /// </summary>
    private const string Header =
        "Id,NameAr,NameEn,ProductType,Barcode,EtaItemCode,Price,Currency,"
        + "CategoryId,CategoryName,IsActive,IsReturnable,CreatedAt,ModifiedAt";

    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    public ExportProductsQueryHandler(
        ICurrentTenantService tenant, ITenantDbContext db, IBusinessCalendarProvider calendar)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
    }
    private readonly IBusinessCalendarProvider _calendar;

    public async Task<CsvFileDto> Handle(ExportProductsQuery request, CancellationToken ct)
    {
        // Source parity: `ExportProductsAsync` lists ALL tenant products
        // with NO date filter — the From/To range on the source query was
        // CONTRACT-ONLY (no method parameters). The export button's date
        // range must therefore NOT change the result set.
        var products = await _db.Products.AsNoTracking()
            .Where(p => p.TenantId == _tenant.TenantId)
            .OrderBy(p => p.CreatedAt)
            .ToListAsync(ct);

        // Category names without relying on Product.Category (enum type).
        var categoryIds = products.Where(p => p.CategoryId.HasValue)
            .Select(p => p.CategoryId!.Value).Distinct().ToList();
        // Name lookup covers only categories referenced by the loaded products, in one query. With
        // no categorised products the id list is empty and the map stays empty.
        var categoryNames = await _db.Categories.AsNoTracking()
            .Where(c => categoryIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.NameAr, ct);

        var rows = products.Select(p =>
        {
            // A product with no category, or whose category id has no matching row, exports an
            // empty name rather than failing.
            string catName = p.CategoryId.HasValue
                && categoryNames.TryGetValue(p.CategoryId.Value, out var n) ? n : string.Empty;
            // Column order must match Header exactly. Adding, removing or reordering a field here
            // needs the same change there, or values shift under the wrong headings.
            return string.Join(",",
                ExportFormat.Id(p.Id),
                CsvExport.Escape(p.NameAr),
                CsvExport.Escape(p.NameEn),
                CsvExport.Escape(p.ProductType.ToString()),
                CsvExport.Escape(p.Barcode ?? string.Empty),
                CsvExport.Escape(p.EtaItemCode ?? string.Empty),
                ExportFormat.Money(p.Price),
                CsvExport.Escape(p.Currency),
                ExportFormat.Id(p.CategoryId),
                CsvExport.Escape(catName),
                p.IsActive ? "true" : "false",
                p.IsReturnable ? "true" : "false",
                ExportFormat.Date(p.CreatedAt),
                ExportFormat.Date(p.ModifiedAt));
        });

        var bytes = CsvExport.Build(Header, rows);
        // The filename stamp comes from the business calendar rather than the server clock, so it
        // follows the store's business day.
        return new CsvFileDto(bytes, $"products-{(await _calendar.GetAsync(ct)).TodayStamp()}.csv");
    }
}
