/*
 * Declares the request to delete a category by id, carrying a permission string and the auditable
 * marker.
 */
namespace Alnerio.Application.Catalog.Commands;

using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

public record DeleteCategoryCommand(Guid Id) : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// This is an explicit interface implementation, so the value is reachable only through
    /// IRequirePermission and not as a member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:delete";
}
