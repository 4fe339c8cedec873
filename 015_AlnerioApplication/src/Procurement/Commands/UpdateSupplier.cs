/*
 * Defines the command that updates a supplier's details. It also holds a helper that throws when
 * the tenant already has a supplier with the same Arabic name.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Procurement.Commands;

public record UpdateSupplierCommand(
    Guid SupplierId, string NameAr, string? NameEn,
    string? ContactPerson, string? Phone, string? Email,
    string? Address, string? PaymentTerms) : IRequest<SupplierDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "procurement:manage";
}

/// <summary>Shared Arabic-name uniqueness check for create and update.</summary>
internal static class SupplierNames
{
    public static async Task EnsureFreeAsync(
        ITenantDbContext db, Guid tenantId, string nameAr, Guid? exceptId = null, CancellationToken cancellationToken = default)
    {
        // On update, exceptId leaves out the supplier being edited, so keeping its own name is no
        // conflict. On create, exceptId is null and every supplier of the tenant is checked.
        var taken = await db.Suppliers.AnyAsync(
            s => s.TenantId == tenantId && s.NameAr == nameAr
                 && (exceptId == null || s.Id != exceptId), cancellationToken);

        // The conflict carries the SUPPLIER_NAME_TAKEN code and puts the name in Details.
        if (taken)
            throw new ConflictException(
                "SUPPLIER_NAME_TAKEN", $"A supplier called '{nameAr}' already exists.")
            {
                Details = new { NameAr = nameAr }
            };
    }
}
