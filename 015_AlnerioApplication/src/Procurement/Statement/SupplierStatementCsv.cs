using System.Globalization;
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Export;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Export;
using Alnerio.Domain.POS.Services;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Statement;

/// <summary>
/// The Arabic labels the statement spreadsheet writes: its header, the rows bracketing the period,
/// the line types and where a payment's or refund's cash came from or went.
/// </summary>
public static class SupplierStatementCsvLabels
{
    public const string Header = "التاريخ,المستند,فاتورة المورد / المرجع,البيان,علينا,لنا,الرصيد,الفرع,المستخدم";
    public const string OpeningRow = "رصيد أول المدة";
    public const string ClosingRow = "رصيد آخر المدة";

    public static readonly IReadOnlyDictionary<string, string> Types = new Dictionary<string, string>
    {
        ["OpeningBalance"] = "رصيد افتتاحي",
        ["Purchase"] = "فاتورة مشتريات",
        ["Payment"] = "سداد",
        ["Adjustment"] = "تسوية",
        ["Return"] = "مرتجع",
        ["Refund"] = "استرداد نقدي",
    };

    public static readonly IReadOnlyDictionary<string, string> Sources = new Dictionary<string, string>
    {
        [PaymentSources.Drawer] = "من الدرج",
        [PaymentSources.External] = "من خارج الدرج",
    };

    public static readonly IReadOnlyDictionary<string, string> RefundSources = new Dictionary<string, string>
    {
        [PaymentSources.Drawer] = "في الدرج",
        [PaymentSources.External] = "خارج الدرج",
    };
}

/// <summary>
/// The supplier's account written as CSV: one row per line, the running balance on it, the branch that
/// booked it beside it, and the opening and closing written once each as a row bracketing the period.
/// </summary>
public static class SupplierStatementCsv
{
    public static byte[] Build(SupplierStatementDto statement, TimeZoneInfo zone)
    {
        var rows = new List<string>();

        // The opening row sits on the first day of the period and carries only the balance; the
        // owed and paid cells stay empty.
        rows.Add(Row(Day(statement.From), SupplierStatementCsvLabels.OpeningRow, string.Empty, string.Empty,
            string.Empty, string.Empty, ExportFormat.Money(statement.Opening), string.Empty, string.Empty));

        foreach (var line in statement.Lines.Items)
        {
            // An unknown type falls back to its raw name rather than failing, so a new line type
            // still exports.
            var type = SupplierStatementCsvLabels.Types.TryGetValue(line.Type, out var ar) ? ar : line.Type;
            var document = line.DocumentNumber is null ? type : $"{type} {line.DocumentNumber}";

            rows.Add(Row(
                BusinessDay.ToLocal(line.OccurredAt, zone).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
                document,
                line.SupplierReference ?? string.Empty,
                Description(line),
                line.Owed == 0m ? string.Empty : ExportFormat.Money(line.Owed),
                line.Paid == 0m ? string.Empty : ExportFormat.Money(line.Paid),
                ExportFormat.Money(line.Balance),
                line.BranchName,
                line.UserName ?? string.Empty));
        }

        rows.Add(Row(Day(statement.To), SupplierStatementCsvLabels.ClosingRow, string.Empty, string.Empty,
            string.Empty, string.Empty, ExportFormat.Money(statement.Closing), string.Empty, string.Empty));

        return CsvExport.Build(SupplierStatementCsvLabels.Header, rows);
    }

    // A payment or refund carries where the cash came from or went and the method it went through.
    private static string Description(SupplierStatementLineDto line)
    {
        if (line.Type is not ("Payment" or "Refund"))
        {
            return line.Notes ?? string.Empty;
        }

        // A refund reads as cash put back "in" the drawer, while a payment reads as taken "from"
        // it, so the two use separate wordings.
        var sources = line.Type == "Refund"
            ? SupplierStatementCsvLabels.RefundSources
            : SupplierStatementCsvLabels.Sources;

        // A missing or unrecognised source leaves an empty label, which can start the text with a
        // bare separator when a method follows.
        var source = line.PaymentSource is not null && sources.TryGetValue(line.PaymentSource, out var label)
            ? label
            : string.Empty;

        // The Arabic method name is preferred, falling back to the default name.
        var method = line.PaymentMethodNameAr ?? line.PaymentMethodName ?? string.Empty;
        var combined = method.Length == 0 ? source : $"{source} — {method}";
        return line.Notes is null ? combined : $"{combined} — {line.Notes}";
    }

    private static string Day(DateOnly date) => date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Every cell is escaped, since notes and names may hold commas or quotes that would otherwise
    /// split a row.
    /// </summary>
    private static string Row(params string[] cells) => string.Join(',', cells.Select(CsvExport.Escape));
}

/// <summary>
/// The supplier statement spreadsheet: the rows the page shows, on the tenant's business calendar,
/// the opening and closing written once. Not page-shaped, so a statement longer than a page is
/// exported whole.
/// </summary>
public sealed record ExportSupplierStatementQuery(
    Guid SupplierId,
    DateOnly? From = null,
    DateOnly? To = null) : IRequest<CsvFileDto>, IRequirePermission, IRequireFeature
{
    /// <summary>
    /// Exporting needs this permission here, and the handler also requires procurement:view, so a
    /// caller needs both.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:export";
    string IRequireFeature.RequiredFeature => "Procurement";
}

public sealed class ExportSupplierStatementQueryValidator : AbstractValidator<ExportSupplierStatementQuery>
{
    public ExportSupplierStatementQueryValidator()
    {
        // From and To go together: giving one without the other is rejected, while giving neither
        // leaves the period to the reader.
        When(x => x.From.HasValue, () => RuleFor(x => x.To).NotNull());
        When(x => x.To.HasValue, () => RuleFor(x => x.From).NotNull());

        RuleFor(x => x.To)
            .Must((q, to) => q.From!.Value <= to!.Value)
            .When(x => x.From.HasValue && x.To.HasValue)
            .WithMessage("The period must end on or after the day it starts.")
            .WithErrorCode("SUPPLIER_STATEMENT_RANGE_REVERSED");

        // The difference counts days after From, so 1 Jan to 31 Dec of a leap year (365) passes
        // while one more day fails.
        RuleFor(x => x.To)
            .Must((q, to) => to!.Value.DayNumber - q.From!.Value.DayNumber < 366)
            .When(x => x.From.HasValue && x.To.HasValue && x.From.Value <= x.To.Value)
            .WithMessage("The period can be at most 366 days.")
            .WithErrorCode("SUPPLIER_STATEMENT_RANGE_TOO_LONG");
    }
}

/// <summary>
/// The supplier spreadsheet: the account read through <see cref="SupplierStatementReader"/> — the
/// same rows as the screen — on the tenant's business calendar.
/// </summary>
public sealed class ExportSupplierStatementQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    IReadSnapshot snapshot,
    IBusinessCalendarProvider calendar)
    : IRequestHandler<ExportSupplierStatementQuery, CsvFileDto>
{
    public async Task<CsvFileDto> Handle(ExportSupplierStatementQuery request, CancellationToken ct)
    {
        if (!tenant.HasPermission("procurement:view"))
        {
            throw new ForbiddenException(
                "Permission 'procurement:view' is required for this operation.");
        }

        var businessCalendar = await calendar.GetAsync(ct);
        var statement = await SupplierStatementReader.ReadAsync(
            db, snapshot, tenant.TenantId, businessCalendar,
            request.SupplierId, request.From, request.To,
            1, int.MaxValue, ct);

        // The name uses the resolved period, so a request without dates still gets concrete dates
        // in the name.
        var fileName = string.Create(CultureInfo.InvariantCulture,
            $"supplier-statement-{statement.From:yyyy-MM-dd}-{statement.To:yyyy-MM-dd}.csv");
        return new CsvFileDto(SupplierStatementCsv.Build(statement, businessCalendar.Zone), fileName);
    }
}
