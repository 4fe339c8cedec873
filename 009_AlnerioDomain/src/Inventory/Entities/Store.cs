namespace Alnerio.Domain.Inventory.Entities;

/// <summary>
/// Where one branch's stock is physically kept: one row per store, not one per
/// branch.
/// <para>A branch always has its main store (<see cref="MainStoreName"/>, with the same
/// id as the branch) and may have more. <see cref="IsSellingStore"/> marks the store
/// point-of-sale deducts from.</para>
/// </summary>
public class Store : Common.Entity, Common.Interfaces.ITenantScoped, Common.Interfaces.IAuditable
{
    /// <summary>A store name's ceiling, in characters.</summary>
    public const int NameMaxLength = 100;

    /// <summary>The name the main store is given on creation.</summary>
    public const string MainStoreName = "المخزن الرئيسي";

    public Guid TenantId { get; set; }
    public Guid BranchId { get; private set; }

    public string Name { get; private set; } = string.Empty;

    /// <summary>Where point-of-sale deducts from. The main store is created selling;
    /// any other store is created not selling.</summary>
    public bool IsSellingStore { get; private set; }

    /// <summary>
    /// Whether the store is in use. Switched off only together with its branch
    /// (<see cref="DeactivateWithBranch"/>).
    /// </summary>
    public bool IsActive { get; private set; }

    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string CreatedBy { get; set; } = string.Empty;
    public string? ModifiedBy { get; set; }

    /// <summary>True for the store that carries the branch's own id — the one
    /// every branch has, and the one a new branch gets on creation.</summary>
    public bool IsMain => Id == BranchId;

    private Store() { }

    /// <summary>
    /// Used only by CreateMain, so the main store can take the branch's id.
    /// </summary>
    private Store(Guid id) : base(id) { }

    /// <summary>
    /// The main store: same id as the branch, named <see cref="MainStoreName"/> and
    /// selling from the start.
    /// </summary>
    public static Store CreateMain(Guid tenantId, Guid branchId, bool isActive = true)
    {
        if (branchId == Guid.Empty)
            throw new Common.DomainException("BRANCH_REQUIRED", "Branch is required.");

        // Giving the store the branch's id is what makes IsMain true. A second CreateMain for the
        // same branch would produce the same id.
        return new Store(branchId)
        {
            TenantId = tenantId,
            BranchId = branchId,
            Name = MainStoreName,
            IsSellingStore = true,
            IsActive = isActive,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = "system"
        };
    }

    /// <summary>An ordinary store — never selling until an administrator chooses it.</summary>
    public static Store Create(Guid tenantId, Guid branchId, string name)
    {
        if (branchId == Guid.Empty)
            throw new Common.DomainException("BRANCH_REQUIRED", "Branch is required.");

        // The id is left to the base entity, so it never equals the branch id, and an ordinary
        // store is never IsMain.
        return new Store
        {
            TenantId = tenantId,
            BranchId = branchId,
            Name = CleanName(name),
            IsSellingStore = false,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = "system"
        };
    }

    /// <summary>
    /// Switches the store off together with its branch.
    /// </summary>
    public void DeactivateWithBranch()
    {
        // This has no guard against a store that is already off. Calling it again only moves
        // ModifiedAt.
        IsActive = false;
        ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>Throws when blank or longer than <see cref="NameMaxLength"/>.</summary>
    public void Rename(string name)
    {
        // Nothing stops renaming the main store. MainStoreName is only the name it starts with.
        Name = CleanName(name);
        ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>Validates a store name the one way every caller does: trimmed, non-blank, at most <see cref="NameMaxLength"/>.</summary>
    public static string CleanName(string? name)
    {
        // A null name becomes empty and is refused as missing. Length is counted after trimming,
        // so leading or trailing spaces don't count toward the limit.
        var clean = name?.Trim() ?? string.Empty;
        if (clean.Length == 0)
            throw new Common.DomainException("STORE_NAME_REQUIRED", "A store needs a name.");
        if (clean.Length > NameMaxLength)
            throw new Common.DomainException("STORE_NAME_TOO_LONG",
                $"A store name is at most {NameMaxLength} characters.")
            {
                Details = new { max = NameMaxLength }
            };

        return clean;
    }
}
