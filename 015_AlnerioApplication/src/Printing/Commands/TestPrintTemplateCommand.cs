/*
 * Sends a test print of submitted template content to one of the current tenant's printers. The
 * handler checks that the printer exists and is active. It then saves the content into one
 * reserved template per tenant, builds sample receipt data from the branch branding and the
 * current user, and records a queued print job. If the printer has a host, it also tries to push
 * the job straight away, and one save at the end stores everything. The validator rejects an empty
 * printer id or empty content before the handler runs.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Application.Printing.Interfaces;
using Alnerio.Application.Printing.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Devices.Abstractions;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Alnerio.Application.Printing.Commands;

/// <summary>
/// The permission and feature values are expression-bodied explicit interface members with no
/// backing field, so they take no part in record equality or ToString.
/// </summary>
public record TestPrintTemplateCommand(Guid PrinterId, string Content) : IRequest<Unit>, IRequirePermission, IRequireFeature
{
    string IRequirePermission.RequiredPermission => "settings:manage";
    string IRequireFeature.RequiredFeature => "Printing";
}

public class TestPrintTemplateCommandHandler : IRequestHandler<TestPrintTemplateCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IPrintNotificationService _printNotificationService;
    private readonly ILogger<TestPrintTemplateCommandHandler> _logger;

    public TestPrintTemplateCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IPrintNotificationService printNotificationService,
        ILogger<TestPrintTemplateCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _printNotificationService = printNotificationService;
        _logger = logger;
    }

    public async Task<Unit> Handle(TestPrintTemplateCommand request, CancellationToken ct)
    {
        // Filtering on both id and tenant means another tenant's printer id gives the same
        // NotFound as an id that does not exist.
        var printer = await _db.Printers
            .FirstOrDefaultAsync(p => p.Id == request.PrinterId && p.TenantId == _tenant.TenantId, ct);
        if (printer is null)
            throw new NotFoundException("Printer", request.PrinterId);
        // Details carries the printer name so callers get it as structured data as well as in the
        // message text.
        if (!printer.IsActive)
            throw new DomainException("PRINTER_INACTIVE",
                $"Printer '{printer.Name}' is deactivated. Reactivate it before sending a test print.")
                { Details = new { name = printer.Name } };

        // Test prints share one template named "__test_print__" per tenant, so repeated tests
        // overwrite its content and paper width instead of adding rows.
        var existing = await _db.PrintTemplates
            .FirstOrDefaultAsync(t => t.TenantId == _tenant.TenantId && t.Name == "__test_print__", ct);
        if (existing is null)
        {
            existing = PrintTemplate.Create(
                _tenant.TenantId,
                name: "__test_print__",
                templateType: "Receipt",
                content: request.Content,
                paperWidth: printer.PaperWidth);
            _db.PrintTemplates.Add(existing);
        }
        else
        {
            existing.UpdateContent("__test_print__", request.Content, printer.PaperWidth);
        }

        // The sample data is built independently of the submitted content and travels with the job
        // as camelCase JSON.
        var dataJson = await BuildSampleDataJsonAsync(printer.BranchId, ct);

        // Priority 2 and no ticket mark this as a standalone test job that references the reserved
        // template.
        var job = PrintJob.Create(
            _tenant.TenantId,
            printer.BranchId,
            printer.Id,
            existing.Id,
            ticketId: null,
            terminalId: DeviceHostIds.ForPrinter(printer.HostId),
            status: "Queued",
            dataJson: dataJson,
            priority: 2,
            createdByUserId: _tenant.UserId,
            originTerminalId: _tenant.TerminalId);
        _db.PrintJobs.Add(job);

        // With no host id the push is skipped and the job stays "Queued".
        if (!string.IsNullOrEmpty(printer.HostId))
        {
            try
            {
                var message = new PrintJobMessage(
                    job.Id,
                    request.Content,
                    dataJson,
                    printer.Name,
                    printer.PaperWidth,
                    printer.HasCutter,
                    printer.HasCashDrawer);
                await _printNotificationService.SendPrintJobAsync(_tenant.TenantId, printer.HostId, message, ct);
                // Status and SentAt are changed only after the push returns without throwing.
                job.Status = "Sent";
                job.SentAt = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                // A push failure is logged and swallowed, so the request still succeeds and the
                // job is saved as "Queued".
                _logger.LogWarning(ex, "Failed to push test print job {PrintJobId} to host {HostId}, job will remain queued for polling",
                    job.Id, printer.HostId);
            }
        }

        // One save commits the new or updated template and the job with its final status together.
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Test print job {PrintJobId} queued for printer {PrinterId}", job.Id, printer.Id);
        return Unit.Value;
    }

    private async Task<string> BuildSampleDataJsonAsync(Guid branchId, CancellationToken ct)
    {
        var branding = await ReceiptBranding.LoadAsync(_db, _tenant.TenantId, branchId, ct);
        // "Test Print" is handed to the shared helper, which uses it when working out the cashier
        // name for the sample.
        var cashierName = await PreviewTemplateCommandHandler.SampleCashierNameAsync(_db, _tenant.UserId, "Test Print", ct);
        var data = ReceiptSample.Build(branding, cashierName);
        // Camel case keeps the JSON keys in the form the template content is expected to
        // reference.
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        return JsonSerializer.Serialize(data, options);
    }
}

public class TestPrintTemplateCommandValidator : AbstractValidator<TestPrintTemplateCommand>
{
    public TestPrintTemplateCommandValidator()
    {
        RuleFor(x => x.PrinterId).NotEmpty().WithMessage("Printer is required.");
        RuleFor(x => x.Content).NotEmpty().WithMessage("Template content is required.");
    }
}
