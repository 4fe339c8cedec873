/*
 * Declares the request to delete a printer by id. It needs the settings:manage permission and the
 * Printing feature, and it is marked for auditing.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Commands;

public record DeletePrinterCommand(Guid Id) : IRequest, IRequirePermission, IRequireFeature, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
    string IRequireFeature.RequiredFeature => "Printing";
}
