/*
 * Models a named group of ticket statuses identified by a code that is fixed after creation.
 * Create validates the code and an optional bootstrap key before building the group, stamps
 * CreatedAt in UTC, then sets the names and sort order through Apply. Update reuses Apply, so both
 * paths trim each name and require 1 to NameMaxLength characters, then sets the active flag and
 * ModifiedAt.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Automation.Entities;

/// <summary>
/// A named set of ticket statuses, shared by every ticket type that
/// lists it.
/// </summary>
public class TicketStateGroup : Entity, ITenantScoped
{
    public const int NameMaxLength = 100;

    public const int BootstrapKeyMaxLength = 50;

    public Guid TenantId { get; set; }

    public string Code { get; private set; } = string.Empty;

    public string NameAr { get; private set; } = string.Empty;

    public string NameEn { get; private set; } = string.Empty;

    public int SortOrder { get; private set; }

    public bool IsActive { get; private set; } = true;

    public string? BootstrapKey { get; private set; }

    public DateTime CreatedAt { get; private set; }

    public DateTime? ModifiedAt { get; private set; }

    private TicketStateGroup() { }

    private TicketStateGroup(Guid id) : base(id) { }

    public static TicketStateGroup Create(
        Guid tenantId,
        string code,
        string nameAr,
        string nameEn,
        int sortOrder,
        string? bootstrapKey = null,
        Guid? id = default)
    {
        TicketStatusCodes.EnsureValid(code);

        // A null key skips the check; a non-null key that fails validation throws with the
        // rejected key in Details.
        if (bootstrapKey is not null
            && !BootstrapKeys.IsValid(bootstrapKey))
            throw new DomainException(
                "STATUS_BOOTSTRAP_KEY_INVALID",
                $"A template key must be a lower-case key " +
                $"(e.g. wf:delivery:statuses).")
            {
                Details = new { BootstrapKey = bootstrapKey }
            };

        var g = id.HasValue
            ? new TicketStateGroup(id.Value)
            : new TicketStateGroup();

        g.TenantId = tenantId;
        g.Code = code;
        g.BootstrapKey = bootstrapKey;
        g.CreatedAt = DateTime.UtcNow;
        // Names are validated last, so a bad code or key is reported before a bad name.
        g.Apply(nameAr, nameEn, sortOrder);
        return g;
    }

    /// <summary>
    /// Renames or reorders the group. The code cannot be changed: the
    /// states and transitions hang off it.
    /// </summary>
    public void Update(string nameAr, string nameEn, int sortOrder, bool isActive)
    {
        Apply(nameAr, nameEn, sortOrder);
        IsActive = isActive;
        ModifiedAt = DateTime.UtcNow;
    }

    private void Apply(string nameAr, string nameEn, int sortOrder)
    {
        // Arabic is checked before English; both failures share the same error codes, so the
        // message does not say which name failed.
        NameAr = Name(nameAr);
        NameEn = Name(nameEn);
        SortOrder = sortOrder;
    }

    private static string Name(string? value)
    {
        // Null counts as empty and the limit applies after trimming, so 100 characters plus
        // surrounding spaces pass while 101 fail.
        var name = (value ?? string.Empty).Trim();

        if (name.Length == 0)
            throw new DomainException(
                "STATUS_GROUP_NAME_REQUIRED",
                "A status group needs an Arabic and an English name.");

        if (name.Length > NameMaxLength)
            throw new DomainException(
                "STATUS_GROUP_NAME_TOO_LONG",
                $"A status group name is at most {NameMaxLength} characters.")
            {
                Details = new { MaxLength = NameMaxLength }
            };

        return name;
    }
}
