/*
 * Declares a parameterless query for the list of printer routings. It requires the settings:manage
 * permission through an explicit interface member and declares no feature requirement.
 */
using System.Collections.Generic;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Printing.DTOs;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Queries;

public record ListPrinterRoutingsQuery : IRequest<List<PrinterRoutingDto>>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}
