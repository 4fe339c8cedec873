/*
 * Aggregate root for a tenant: it holds the name, base currency, default language, owner and
 * active flag, plus its branches and named on/off feature flags. Create and Update refuse blank
 * names. Branches are added only through AddBranch, which allows at most one default branch. Flags
 * change only through SetFeatureFlag, and both collections are exposed through read-only
 * interfaces over private fields.
 */
namespace Alnerio.Domain.Identity.Aggregates;

using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;

/// <summary>
/// A tenant in a multi-tenant setup. Tenant number is assigned by TenantRouter (not stored here).
/// </summary>
public class Tenant : AggregateRoot
{
    /// <summary>
    /// Only AddBranch adds to this list; nothing here removes a branch or clears a default.
    /// </summary>
    private readonly List<Branch> _branches = new();
    /// <summary>
    /// A flag that was never set is absent, not false; keys use the default case-sensitive string
    /// comparison.
    /// </summary>
    private readonly Dictionary<string, bool> _featureFlags = new();

    public string Name { get; private set; } = string.Empty;
    public string BaseCurrency { get; private set; } = "EGP";
    public string DefaultLanguage { get; private set; } = "ar-EG";
    public bool IsActive { get; private set; }
    public Guid OwnerUserId { get; private set; }
    public IReadOnlyList<Branch> Branches => _branches.AsReadOnly();
    public IReadOnlyDictionary<string, bool> FeatureFlags => _featureFlags;

    public Tenant() { } // EF Core

    /// <summary>
    /// Currency and language fall back to the defaults and are not validated.
    /// </summary>
    public static Tenant Create(string name, Guid ownerUserId, string baseCurrency = "EGP", string defaultLanguage = "ar-EG")
    {
        if (string.IsNullOrWhiteSpace(name)) throw new DomainException("TENANT_NAME_EMPTY", "Tenant name cannot be empty.");

        return new Tenant
        {
            Name = name,
            BaseCurrency = baseCurrency,
            DefaultLanguage = defaultLanguage,
            OwnerUserId = ownerUserId,
            IsActive = true,
        };
    }

    public Branch AddBranch(string name, bool isDefault = false)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("BRANCH_NAME_EMPTY", "Branch name cannot be empty.");

        // For example, with default branch A already present, AddBranch("B", true) throws, while
        // AddBranch("B") succeeds as a non-default branch.
        if (isDefault && _branches.Any(b => b.IsDefault))
            throw new DomainException("DEFAULT_BRANCH_EXISTS", "A default branch already exists.");

        var branch = new Branch(Guid.NewGuid(), name, isDefault);
        _branches.Add(branch);
        return branch;
    }

    /// <summary>
    /// Only the name is checked; the owner and active flag are left unchanged.
    /// </summary>
    public void Update(string name, string baseCurrency, string defaultLanguage)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("TENANT_NAME_EMPTY", "Tenant name cannot be empty.");
        Name = name;
        BaseCurrency = baseCurrency;
        DefaultLanguage = defaultLanguage;
    }

    /// <summary>
    /// Indexer assignment adds a new flag or overwrites an existing one instead of throwing.
    /// </summary>
    public void SetFeatureFlag(string flag, bool enabled) => _featureFlags[flag] = enabled;
}
