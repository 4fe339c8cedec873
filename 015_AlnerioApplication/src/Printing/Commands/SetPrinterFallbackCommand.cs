/*
 * Carries a printer id and an optional fallback printer id, and declares the settings:manage
 * permission and the Printing feature through explicit interface members.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Mediation;

using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Commands;

public record SetPrinterFallbackCommand(
    Guid PrinterId,
    Guid? FallbackPrinterId
) : IRequest<PrinterDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
    string IRequireFeature.RequiredFeature => "Printing";
}
