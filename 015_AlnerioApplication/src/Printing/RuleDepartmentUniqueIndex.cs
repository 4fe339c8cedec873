namespace Alnerio.Application.Printing;

/// <summary>
/// The merged <c>ix_rule_departments_pair</c> identity both claimers land on: one printer per
/// (rule, department) pair inside a tenant. Exact string, from the merged pgsql migration.
/// </summary>
public static class RuleDepartmentUniqueIndex
{
    /// <summary>
    /// This is a lower-case name taken verbatim from the pgsql migration. Postgres preserves that
    /// casing, so a recased name here would never match.
    /// </summary>
    public const string Name = "ix_rule_departments_pair";
}
