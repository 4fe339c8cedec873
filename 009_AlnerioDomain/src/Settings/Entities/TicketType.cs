/*
 * Configures one ticket flow: its code, names, look, scheduling mode, customer and address
 * requirements, print template, numerator, default and active flags, and an ordered set of
 * required entity types. The required types are held as owned child rows. Create and Update both
 * enforce that requiring an address implies requiring a customer. SetRequiredEntityTypes validates
 * the whole new list first, then reconciles the child rows in place: it keeps matching rows,
 * renumbers them, drops the rest and adds new ones. RequiredEntityTypeIds reads them back by
 * SortOrder. A type marked default cannot be deactivated until UnmarkDefault clears it.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.POS.Enums;

namespace Alnerio.Domain.Settings.Entities;

public sealed class TicketType : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }

    public string Code { get; private set; } = string.Empty;
    public string NameAr { get; private set; } = string.Empty;
    public string NameEn { get; private set; } = string.Empty;
    public string Color { get; private set; } = "#888888";
    public string Icon { get; private set; } = "tag";
    public ScheduledAtMode ScheduledAtMode { get; private set; }
    public bool RequiresCustomer { get; private set; }
    public bool RequiresAddress { get; private set; }

    /// <summary>How the ticket form treats this type's <see cref="RequiredEntityTypeIds"/> —
    /// one of <see cref="RequiredEntitiesModes"/>.</summary>
    public string RequiredEntitiesMode { get; private set; } = "Confirm";
    /// <summary>
    /// Optional link to a print template; Update replaces it, and null clears it.
    /// </summary>
    public Guid? DefaultPrintTemplateId { get; private set; }
    /// <summary>
    /// Set at creation and afterwards only through SetNumerator; null clears the link.
    /// </summary>
    public Guid? TicketNumeratorId { get; private set; }

    public bool IsDefault { get; private set; }
    public bool IsActive { get; private set; }
    public int SortOrder { get; private set; }

    /// <summary>
    /// A stable, non-translatable key naming a well-known row, or null for an owner-created row.
    /// </summary>
    public string? BootstrapKey { get; private set; }

    public DateTime CreatedAt { get; private set; }

    /// <summary>
    /// Owned child rows, changed only through SetRequiredEntityTypes.
    /// </summary>
    private readonly List<TicketTypeRequiredEntityType> _requiredEntityTypes = new();

    /// <summary>
    /// The entity types this flow requires, in their owner-chosen order.
    /// </summary>
    public IReadOnlyCollection<TicketTypeRequiredEntityType> RequiredEntityTypes => _requiredEntityTypes.AsReadOnly();

    /// <summary>
    /// Built fresh on each read and ordered by SortOrder. RequiredEntityTypes keeps list order
    /// instead, which can differ after a reorder.
    /// </summary>
    public IReadOnlyList<Guid> RequiredEntityTypeIds => _requiredEntityTypes
        .OrderBy(r => r.SortOrder)
        .Select(r => r.EntityTypeId)
        .ToList();

    private TicketType() { }

    private TicketType(Guid id) : base(id) { }

    /// <param name="bootstrapKey">English, never translatable, or null for an owner-created row.</param>
    public static TicketType Create(Guid tenantId, string code, string nameAr, string nameEn,
        string color, string icon, ScheduledAtMode scheduledAtMode, bool requiresCustomer,
        bool requiresAddress, int sortOrder, Guid? defaultPrintTemplateId = null,
        Guid? id = null, Guid? ticketNumeratorId = null, string? bootstrapKey = null)
    {
        // Both checks run before an instance exists, so invalid input builds nothing.
        EnsureRequirementsConsistent(requiresCustomer, requiresAddress);
        BootstrapKeys.EnsureValidOrNull(bootstrapKey);

        var t = id.HasValue ? new TicketType(id.Value) : new TicketType();
        t.TenantId = tenantId;
        t.Code = code;
        t.NameAr = nameAr;
        t.NameEn = nameEn;
        t.Color = color;
        t.Icon = icon;
        t.ScheduledAtMode = scheduledAtMode;
        t.RequiresCustomer = requiresCustomer;
        t.RequiresAddress = requiresAddress;
        t.DefaultPrintTemplateId = defaultPrintTemplateId;
        t.TicketNumeratorId = ticketNumeratorId;
        // Every new type starts non-default and active, whatever flags the caller might expect.
        t.IsDefault = false;
        t.IsActive = true;
        t.SortOrder = sortOrder;
        t.BootstrapKey = bootstrapKey;
        t.CreatedAt = DateTime.UtcNow;
        return t;
    }

    /// <summary>
    /// Code, BootstrapKey, numerator, flags and required entity types are not touched here; each
    /// has its own method or stays fixed.
    /// </summary>
    public void Update(
        string nameAr,
        string nameEn,
        string color,
        string icon,
        ScheduledAtMode scheduledAtMode,
        bool requiresCustomer,
        bool requiresAddress,
        int sortOrder,
        Guid? defaultPrintTemplateId)
    {
        EnsureRequirementsConsistent(requiresCustomer, requiresAddress);
        NameAr = nameAr;
        NameEn = nameEn;
        Color = color;
        Icon = icon;
        ScheduledAtMode = scheduledAtMode;
        RequiresCustomer = requiresCustomer;
        RequiresAddress = requiresAddress;
        DefaultPrintTemplateId = defaultPrintTemplateId;
        SortOrder = sortOrder;
    }

    public void SetSortOrder(int sortOrder) => SortOrder = sortOrder;

    /// <summary>
    /// "Work at the till" — how this ticket flow's required links behave in the
    /// ticket form. One of <see cref="RequiredEntitiesModes"/>.
    /// </summary>
    public void SetRequiredEntitiesMode(string mode)
    {
        // The error message lists Confirm, Strict and Off; validity itself is decided by
        // RequiredEntitiesModes.IsValid.
        if (!RequiredEntitiesModes.IsValid(mode))
            throw new DomainException(
                "TICKET_TYPE_REQUIRED_ENTITIES_MODE_INVALID",
                "The required links mode is Confirm, Strict or Off.");
        RequiredEntitiesMode = mode;
    }

    /// <summary>
    /// Replaces whatever entity types this flow makes mandatory, in the given order. Empty
    /// removes every requirement. Rejects an empty id and a repeated entity type.
    /// </summary>
    public void SetRequiredEntityTypes(IReadOnlyList<Guid> entityTypeIds)
    {
        // Null throws ArgumentNullException, not a DomainException.
        ArgumentNullException.ThrowIfNull(entityTypeIds);
        // The whole list is checked before any change, so an empty or duplicate id leaves the
        // current rows untouched.
        var seen = new HashSet<Guid>();
        foreach (var id in entityTypeIds)
        {
            if (id == Guid.Empty)
                throw new DomainException("TICKET_TYPE_ENTITY_TYPE_INVALID", "A required entity type id is empty.");
            if (!seen.Add(id))
                throw new DomainException("TICKET_TYPE_ENTITY_TYPE_INVALID", $"Entity type {id} is required twice.");
        }

        // Rows whose type is absent from the new list are dropped. An empty list therefore removes
        // them all.
        _requiredEntityTypes.RemoveAll(r => !seen.Contains(r.EntityTypeId));
        // Index becomes SortOrder. For example, with rows A=0, B=1 and C=2 and input [C, A], B is
        // dropped, C becomes 0 and A becomes 1, and no row is created.
        for (var order = 0; order < entityTypeIds.Count; order++)
        {
            var entityTypeId = entityTypeIds[order];
            var existing = _requiredEntityTypes.FirstOrDefault(r => r.EntityTypeId == entityTypeId);
            if (existing is not null)
            {
                existing.SortOrder = order;
                continue;
            }

            // New rows take this type's TenantId and Id, so both must be set before the call.
            _requiredEntityTypes.Add(TicketTypeRequiredEntityType.Create(TenantId, Id, entityTypeId, order));
        }
    }

    public void SetNumerator(Guid? ticketNumeratorId) => TicketNumeratorId = ticketNumeratorId;

    /// <summary>Sets or clears <see cref="IsDefault"/> on this type.</summary>
    public void MarkDefault() => IsDefault = true;
    /// <summary>
    /// Only this type's flag changes; other types' IsDefault flags are not touched here.
    /// </summary>
    public void UnmarkDefault() => IsDefault = false;

    public void Deactivate()
    {
        // The default flag must be cleared with UnmarkDefault before deactivation can succeed.
        if (IsDefault)
        {
            throw new DomainException(
                "CANNOT_DEACTIVATE_DEFAULT",
                "Cannot deactivate the default ticket type. Set another type as default first.");
        }
        IsActive = false;
    }

    /// <summary>
    /// No check is needed here; reactivation is allowed whether or not the type is default.
    /// </summary>
    public void Activate() => IsActive = true;

    private static void EnsureRequirementsConsistent(bool requiresCustomer, bool requiresAddress)
    {
        // Of the four flag combinations, only an address without a customer is refused.
        if (requiresAddress && !requiresCustomer)
        {
            throw new DomainException(
                "ADDRESS_REQUIRES_CUSTOMER",
                "A ticket type that requires a delivery address must also require a customer.");
        }
    }
}

/// <summary>
/// One required entity type of a ticket type, with its position. SortOrder has an internal setter
/// so that TicketType can renumber existing rows during reconciliation.
/// </summary>
public sealed class TicketTypeRequiredEntityType : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid TicketTypeId { get; private set; }
    public Guid EntityTypeId { get; private set; }
    public int SortOrder { get; internal set; }

    private TicketTypeRequiredEntityType()
    {
    }

    /// <summary>
    /// Internal, so rows come from TicketType.SetRequiredEntityTypes rather than from outside the
    /// assembly.
    /// </summary>
    internal static TicketTypeRequiredEntityType Create(
        Guid tenantId, Guid ticketTypeId, Guid entityTypeId, int sortOrder) =>
        new() { TenantId = tenantId, TicketTypeId = ticketTypeId, EntityTypeId = entityTypeId, SortOrder = sortOrder };
}
