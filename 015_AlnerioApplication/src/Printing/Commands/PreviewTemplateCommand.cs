/*
 * Renders a PNG preview of template content the client has not saved. It can load a chosen printer
 * and builds sample receipt data from the tenant's branding and the current user's name. That data
 * is serialized to camelCase JSON and passed with the content to ReceiptRenderer. The result comes
 * back as base64 with the resolved width details. The command record states the permission and
 * feature it needs through interface members.
 */
using System.Text.Json;
using FluentValidation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Application.Printing.Services;
using Alnerio.Mediation;
using Alnerio.Printing.Core.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Printing.Core.Models;

namespace Alnerio.Application.Printing.Commands;

public record PreviewTemplateCommand(
    string Content,
    int PaperWidth,
    Guid? PrinterId = null
) : IRequest<TemplatePreviewDto>, Common.Behaviors.IRequirePermission,
    Common.Interfaces.IRequireFeature
{
    /// <summary>
    /// These are explicit interface implementations, so the values can be read only through the
    /// interfaces, not as public members of the record.
    /// </summary>
    string Common.Behaviors.IRequirePermission.RequiredPermission => "settings:manage";
    string Common.Interfaces.IRequireFeature.RequiredFeature => "Printing";
}

public class PreviewTemplateCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
    Microsoft.Extensions.Logging.ILogger<PreviewTemplateCommandHandler> logger) : IRequestHandler<PreviewTemplateCommand, TemplatePreviewDto>
{
    public async Task<TemplatePreviewDto> Handle(PreviewTemplateCommand request, CancellationToken ct)
    {
        Domain.Printing.Entities.Printer? printer = null;
        if (request.PrinterId is { } printerId)
        {
            // A PrinterId that matches no printer throws NotFoundException; the handler does not
            // fall back to the request's width.
            printer = await db.Printers.AsNoTracking().FirstOrDefaultAsync(p => p.Id == printerId, ct)
                ?? throw new NotFoundException(nameof(Domain.Printing.Entities.Printer), printerId);
        }

        var branding = await ReceiptBranding.LoadAsync(db, tenant.TenantId, tenant.BranchId, ct);

        var cashierName = await SampleCashierNameAsync(db, tenant.UserId, "Preview User", ct);

        var sample = ReceiptSample.Build(branding, cashierName);

        var json = JsonSerializer.Serialize(sample, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });

        var renderer = new ReceiptRenderer(loggerFactory.CreateLogger<ReceiptRenderer>());

        // A caller-selected printer wins; otherwise let the template declare its own width.
        var fallback = printer?.PaperWidth ?? 0;
        // With no printer the fallback is 0. This first call mainly shows whether the template
        // declares its own width through TemplateWidthMm.
        var resolved = ReceiptRenderer.ResolveWidth(request.Content, fallback);

        // Neither a printer nor the template sets a width: use the client's value.
        if (printer is null && resolved.TemplateWidthMm is null)
        {
            // Example: no printer, no width in the template and a request width of 80, so
            // resolution runs again with 80. In every other case the fallback keeps the printer
            // width or 0.
            fallback = request.PaperWidth;
            resolved = ReceiptRenderer.ResolveWidth(request.Content, fallback);
        }

        // The renderer gets the same content and fallback that were last passed to ResolveWidth.
        var pngBytes = renderer.RenderFromBlocks(request.Content, json, fallback);

        var base64 = Convert.ToBase64String(pngBytes);

        logger.LogInformation(
            "Generated template preview: {Bytes} bytes PNG, paper width: {Width}mm",
            pngBytes.Length, resolved.WidthMm);

        // The printer id, name and paper width are null when no printer was chosen.
        return new TemplatePreviewDto(
            base64, resolved.WidthMm, resolved.Dots, resolved.TemplateWidthMm,
            printer?.Id, printer?.Name, printer?.PaperWidth, resolved.Clamped);
    }

    /// <summary>
    /// Returns the profile's FullName, or the fallback when there is no row for the user or the
    /// name is null or whitespace.
    /// </summary>
    internal static async Task<string> SampleCashierNameAsync(ITenantDbContext db, Guid userId, string fallback, CancellationToken ct)
    {
        var name = await db.UserProfiles.AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => u.FullName)
            .FirstOrDefaultAsync(ct);

        return string.IsNullOrWhiteSpace(name) ? fallback : name;
    }
}
