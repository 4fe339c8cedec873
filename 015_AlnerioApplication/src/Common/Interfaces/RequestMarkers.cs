namespace Alnerio.Application.Common.Interfaces;

/// <summary>A request gated on a tenant feature; read by FeatureGateBehavior.</summary>
public interface IRequireFeature
{
    string RequiredFeature { get; }
}

/// <summary>A command whose execution is written to the audit trail; read by AuditBehavior.</summary>
public interface IAuditableCommand
{
}

/// <summary>A request that runs without a signed-in tenant and user; TenantBehavior lets it through.</summary>
public interface IAnonymousRequest
{
}

/// <summary>
/// A request that, when no tenant is signed in, names the tenant its audit entry belongs to.
/// </summary>
public interface IAuditTenantOverride
{
    Guid? AuditTenantId { get; }
}

/// <summary>A command that starts a sale; refused by SalesAuthorizationBehavior while sales are blocked.</summary>
public interface ISaleOriginatingCommand
{
}

/// <summary>A command that adds a sellable line to a ticket; read by SaleLineAuthorizationBehavior.</summary>
public interface ISaleLineAddingCommand
{
    Guid TicketId { get; }
}

/// <summary>A command on one inventory item; ControlledSubstanceBehavior checks the item.</summary>
public interface IInventoryItemCommand
{
    Guid InventoryItemId { get; }
}

/// <summary>A command on several inventory items; ControlledSubstanceBehavior checks each.</summary>
public interface IInventoryItemsCommand
{
    IReadOnlyCollection<Guid> InventoryItemIds { get; }
}
