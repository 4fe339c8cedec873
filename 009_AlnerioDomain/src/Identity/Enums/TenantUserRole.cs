/*
 * A tenant user's role, owner or member, each explicitly numbered.
 */
namespace Alnerio.Domain.Identity.Enums;

public enum TenantUserRole
{
    Owner = 0,
    Member = 1,
}
