/*
 * Defines the command that removes a product's image, identified only by product id. It returns
 * image info, requires the catalog:edit permission and is marked as auditable.
 */
using FluentValidation;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Commands;

public record RemoveProductImageCommand(Guid ProductId)
    : IRequest<ProductImageInfoDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "catalog:edit";
}
