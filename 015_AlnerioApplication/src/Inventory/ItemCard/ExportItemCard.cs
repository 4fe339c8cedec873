/*
 * Builds the downloadable CSV of one item's stock movement card. A query first passes the
 * validator's date-range rules. The handler then checks a second permission, reads every line of
 * the card, withholds cost when the user may not see it, and passes the result to ItemCardCsv
 * together with the business time zone and whether the tenant uses stores.
 */
using System.Globalization;
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Export;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.ItemCard;

/// <summary>
/// The exportable movement-card report. It produces a CSV file rather than a
/// workbook.
/// </summary>
public sealed record ExportItemCardQuery(
    Guid ItemId,
    Guid? BranchId = null,
    DateOnly? From = null,
    DateOnly? To = null,
    Guid? StoreId = null) : IRequest<CsvFileDto>, IRequirePermission, IRequireFeature
{
    string IRequirePermission.RequiredPermission => "reports:export";

    string IRequireFeature.RequiredFeature => "Inventory";
}

public sealed class ExportItemCardQueryValidator : AbstractValidator<ExportItemCardQuery>
{
    public ExportItemCardQueryValidator()
    {
        // From and To come as a pair: either both are given or neither is.
        RuleFor(x => x.To)
            .NotNull()
            .When(x => x.From is not null);

        RuleFor(x => x.From)
            .NotNull()
            .When(x => x.To is not null);

        RuleFor(x => x.To)
            .Must((q, to) => q.From!.Value <= to!.Value)
            .When(x => x.From is not null && x.To is not null)
            .WithMessage("The period must end on or after the day it starts.")
            .WithErrorCode("ITEM_CARD_RANGE_REVERSED");

        // The DayNumber difference is the count of days between the two dates. A difference of 365
        // still passes, which is 366 days counted inclusively, e.g. 2024-01-01 to 2024-12-31. The
        // When clause leaves reversed ranges out so they get only the reversed-range error.
        RuleFor(x => x.To)
            .Must((q, to) => to!.Value.DayNumber - q.From!.Value.DayNumber < 366)
            .When(x => x.From is not null && x.To is not null && x.From.Value <= x.To.Value)
            .WithMessage("The period can be at most 366 days.")
            .WithErrorCode("ITEM_CARD_RANGE_TOO_LONG");
    }
}

public sealed class ExportItemCardQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    IReadSnapshot snapshot,
    IBusinessCalendarProvider calendar)
    : IRequestHandler<ExportItemCardQuery, CsvFileDto>
{
    public async Task<CsvFileDto> Handle(ExportItemCardQuery request, CancellationToken ct)
    {
        // This check comes on top of the reports:export permission the query declares, so an
        // export needs both permissions.
        if (!tenant.HasPermission("inventory:view"))
        {
            throw new ForbiddenException("Permission 'inventory:view' is required for this operation.");
        }

        var calendarValue = await calendar.GetAsync(ct);

        // Page 1 with take int.MaxValue asks for every line of the period at once, so the file is
        // not cut at a screen page size.
        var card = await ItemCardReader.ReadAsync(
            db, snapshot, tenant.TenantId, calendarValue, request.ItemId, request.BranchId, request.StoreId,
            request.From, request.To, page: 1, take: int.MaxValue, ct);

        // The exported cost follows the same gate as the screen's cost columns:
        // a user without reports:view receives no cost in the file either.
        var shown = ItemCardCostRedaction.For(card, tenant.HasPermission("reports:view"));

        // Decides per tenant, not per line, whether the file carries the store column.
        var withStore = await StoreDirectory.TenantHasStoresAsync(db, tenant.TenantId, ct);

        // A name out of item data goes into a file name, so it is cut to the safe
        // alphabet first — never interpolated raw.
        var sku = new string(shown.Item.Sku.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        // Every SKU character other than an ASCII letter, digit, hyphen or underscore has become
        // an underscore, e.g. "AB/12 x" gives "AB_12_x". The dates are taken from the card, not
        // from the request.
        var fileName = string.Create(CultureInfo.InvariantCulture,
            $"item-card-{sku}-{shown.From:yyyy-MM-dd}-{shown.To:yyyy-MM-dd}.csv");

        return new CsvFileDto(ItemCardCsv.Build(shown, calendarValue.Zone, withStore), fileName);
    }
}
