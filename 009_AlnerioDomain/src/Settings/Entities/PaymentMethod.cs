/*
 * Holds a tenant's payment method. Create and Update both route the tender type through
 * SetTenderType, which rejects undeclared enum values. SetTenderType also derives IsOnAccount, so
 * that flag can never disagree with TenderType.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.POS.Enums;

namespace Alnerio.Domain.Settings.Entities;

public class PaymentMethod : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public string Name { get; private set; } = string.Empty;
    public string NameAr { get; private set; } = string.Empty;
    public bool IsActive { get; private set; }
    public PaymentType TenderType { get; private set; }
    public bool IsOnAccount { get; private set; }
    public int SortOrder { get; private set; }
    public DateTime CreatedAt { get; private set; }

    private PaymentMethod() : base() { }
    private PaymentMethod(Guid id) : base(id) { }

    public static PaymentMethod Create(
        Guid tenantId,
        string name,
        string nameAr,
        int sortOrder,
        PaymentType tenderType,
        Guid? id = null)
    {
        var method = id is null ? new PaymentMethod() : new PaymentMethod(id.Value);
        method.TenantId = tenantId;
        method.Name = name;
        method.NameAr = nameAr;
        method.IsActive = true;
        // New methods always start active. Tender validation runs after the names are set, but an
        // exception here means the object is never returned.
        method.SetTenderType(tenderType);
        method.SortOrder = sortOrder;
        method.CreatedAt = DateTime.UtcNow;
        return method;
    }

    public void Update(
        string name,
        string nameAr,
        bool isActive,
        int sortOrder,
        PaymentType tenderType)
    {
        // If SetTenderType throws, Name, NameAr and IsActive have already been assigned and
        // SortOrder has not.
        Name = name;
        NameAr = nameAr;
        IsActive = isActive;
        SetTenderType(tenderType);
        SortOrder = sortOrder;
    }

    public void Activate() => IsActive = true;

    public void Deactivate() => IsActive = false;

    private void SetTenderType(PaymentType tenderType)
    {
        // Enum.IsDefined rejects values cast from numbers that match no declared member, such as a
        // number outside PaymentType's members.
        if (!Enum.IsDefined(tenderType))
            throw new DomainException("PAYMENT_METHOD_TENDER_INVALID", "Unknown payment tender type.");

        TenderType = tenderType;
        // Credit gives true, and every other tender gives false.
        IsOnAccount = tenderType == PaymentType.Credit;
    }
}
