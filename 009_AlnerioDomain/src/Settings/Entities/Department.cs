/*
 * Keeps one tenant's department settings and guards them with a shared check that Create and
 * Update both run before any field is written. The check is that a ticket type is set, and that
 * Customers entry mode is only allowed when the caller reports that the ticket type requires a
 * customer. The entity never looks up the ticket type itself. Numerator, printer, pricing and
 * confirm-before-pay settings are left out of Update and change only through their own setters. A
 * default department must be unmarked before Deactivate will succeed.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Settings.Enums;

namespace Alnerio.Domain.Settings.Entities;

public class Department : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public string NameAr { get; private set; } = string.Empty;
    public string NameEn { get; private set; } = string.Empty;
    /// <summary>
    /// Create always overwrites Color and Icon, so these initial values remain only on instances
    /// built through the private constructors without Create.
    /// </summary>
    public string Color { get; private set; } = "#888888";
    public string Icon { get; private set; } = "store";
    public Guid TicketTypeId { get; private set; }
    public DepartmentEntryMode EntryMode { get; private set; }
    public Guid? TicketNumeratorId { get; private set; }
    public Guid? ReceiptPrinterId { get; private set; }
    public Guid? PriceListId { get; private set; }
    public Guid? MenuId { get; private set; }
    /// <summary>
    /// Null is a third state apart from true and false; SetConfirmUnsentBeforePay stores it as
    /// given, and nothing here resolves it.
    /// </summary>
    public bool? ConfirmUnsentBeforePay { get; private set; }
    public int SortOrder { get; private set; }
    public bool IsDefault { get; private set; }
    public bool IsActive { get; private set; }
    /// <summary>
    /// Only Create sets the bootstrap key; no later method changes it.
    /// </summary>
    public string? BootstrapKey { get; private set; }
    public DateTime CreatedAt { get; private set; }

    private Department() : base() { }
    private Department(Guid id) : base(id) { }

    public static Department Create(
        Guid tenantId,
        string nameAr,
        string nameEn,
        string color,
        string icon,
        Guid ticketTypeId,
        DepartmentEntryMode entryMode,
        int sortOrder,
        bool ticketTypeRequiresCustomer,
        Guid? ticketNumeratorId = null,
        string? bootstrapKey = null,
        Guid? id = null)
    {
        // Validating first means bad input throws before any object exists, so no half-filled
        // department is ever returned.
        EnsureTicketTypeSupportsEntryMode(ticketTypeId, entryMode, ticketTypeRequiresCustomer);

        var department = id is null ? new Department() : new Department(id.Value);
        department.TenantId = tenantId;
        department.NameAr = nameAr;
        department.NameEn = nameEn;
        department.Color = color;
        department.Icon = icon;
        department.TicketTypeId = ticketTypeId;
        department.EntryMode = entryMode;
        department.TicketNumeratorId = ticketNumeratorId;
        department.SortOrder = sortOrder;
        // Every new department starts active and not default, whatever its sort order; MarkDefault
        // is a separate call.
        department.IsDefault = false;
        department.IsActive = true;
        department.BootstrapKey = bootstrapKey;
        department.CreatedAt = DateTime.UtcNow;
        return department;
    }

    public void Update(
        string nameAr,
        string nameEn,
        string color,
        string icon,
        Guid ticketTypeId,
        DepartmentEntryMode entryMode,
        int sortOrder,
        bool ticketTypeRequiresCustomer)
    {
        // Runs before any assignment, so a rejected ticket type or mode leaves every field
        // unchanged.
        EnsureTicketTypeSupportsEntryMode(ticketTypeId, entryMode, ticketTypeRequiresCustomer);
        NameAr = nameAr;
        NameEn = nameEn;
        Color = color;
        Icon = icon;
        TicketTypeId = ticketTypeId;
        EntryMode = entryMode;
        SortOrder = sortOrder;
    }

    public void SetSortOrder(int sortOrder) => SortOrder = sortOrder;

    public void SetNumerator(Guid? ticketNumeratorId) => TicketNumeratorId = ticketNumeratorId;

    public void SetReceiptPrinter(Guid? printerId) => ReceiptPrinterId = printerId;

    public void SetConfirmUnsentBeforePay(bool? confirm) => ConfirmUnsentBeforePay = confirm;

    public void SetPricing(Guid? priceListId, Guid? menuId)
    {
        PriceListId = priceListId;
        MenuId = menuId;
    }

    public void MarkDefault() => IsDefault = true;

    public void UnmarkDefault() => IsDefault = false;

    public void Deactivate()
    {
        // For example, calling MarkDefault on another department does not clear this flag, so
        // UnmarkDefault must run here first or this throws.
        if (IsDefault)
            throw new DomainException("CANNOT_DEACTIVATE_DEFAULT_DEPARTMENT", "Cannot deactivate the default department. Set another department as default first.");
        IsActive = false;
    }

    public void Activate() => IsActive = true;

    /// <summary>
    /// The caller supplies ticketTypeRequiresCustomer. For example, Customers with false throws
    /// CUSTOMERS_MODE_REQUIRES_CUSTOMER_TYPE, while any other mode passes whatever the flag says.
    /// Guid.Empty fails before the mode is checked.
    /// </summary>
    private static void EnsureTicketTypeSupportsEntryMode(
        Guid ticketTypeId,
        DepartmentEntryMode entryMode,
        bool ticketTypeRequiresCustomer)
    {
        if (ticketTypeId == Guid.Empty)
            throw new DomainException("DEPARTMENT_TICKET_TYPE_REQUIRED", "A department must reference a ticket type.");

        if (entryMode == DepartmentEntryMode.Customers && !ticketTypeRequiresCustomer)
            throw new DomainException("CUSTOMERS_MODE_REQUIRES_CUSTOMER_TYPE", "A department that opens the customer screen must use a ticket type that requires a customer.");
    }
}
