/*
 * Marks an entity that belongs to one tenant through a settable TenantId.
 */
namespace Alnerio.Domain.Common.Interfaces;

public interface ITenantScoped
{
    Guid TenantId { get; set; }
}
