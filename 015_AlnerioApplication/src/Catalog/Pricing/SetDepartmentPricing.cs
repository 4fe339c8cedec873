/*
 * Binds a department to an optional price list and menu, then returns its projected DTO. The
 * handler loads the department, then begins or joins a transaction. It checks each given id
 * through the pricing lock helpers, applies and saves the binding, and commits.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Application.Settings.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Pricing;

public sealed record SetDepartmentPricingCommand(Guid DepartmentId, Guid? PriceListId, Guid? MenuId)
    : IRequest<DepartmentDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}

public sealed class SetDepartmentPricingCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    : IRequestHandler<SetDepartmentPricingCommand, DepartmentDto>
{
    public async Task<DepartmentDto> Handle(SetDepartmentPricingCommand request, CancellationToken ct)
    {
        // A missing department throws before any transaction is opened, so nothing needs rolling
        // back.
        Department department = await db.Departments.FirstOrDefaultAsync(d => d.Id == request.DepartmentId, ct)
            ?? throw new NotFoundException(nameof(Department), request.DepartmentId);

        Guid? listId = request.PriceListId, menuId = request.MenuId;
        Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? tx =
            await StoreTransactions.BeginOrJoinAsync(db, ct);
        try
        {
            // Only an id we need to look up — setting a price list to null is an unbind, not a reference.
            if (listId is not null && !await PricingLocks.LockPriceListAsync(db, listId.Value, ct))
                throw new DomainException("PRICE_LIST_NOT_FOUND", "This price list is not there.");
            // A null menu id likewise clears the binding without a lookup; a false result aborts
            // before any change is made.
            if (menuId is not null && !await PricingLocks.LockMenuAsync(db, menuId.Value, ct))
                throw new DomainException("MENU_NOT_FOUND", "This menu is not there.");
            // The request values are passed as they are, so null for either clears that binding.
            department.SetPricing(request.PriceListId, request.MenuId);
            await db.SaveChangesAsync(ct);
            // A null transaction means none was begun here, so neither commit nor dispose happens
            // in this handler.
            if (tx is not null)
                await tx.CommitAsync(ct);
            // Projection runs after commit, so a failure here does not undo the saved binding when
            // this handler owns the transaction.
            return await DepartmentProjection.ProjectOneAsync(db, tenant.TenantId, department, ct);
        }
        finally
        {
            // Disposal in finally also covers the throw paths; disposing an uncommitted EF Core
            // transaction rolls it back.
            if (tx is not null)
                await tx.DisposeAsync();
        }
    }
}
