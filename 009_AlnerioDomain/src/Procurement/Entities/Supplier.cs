/*
 * Keeps a supplier's names, contact details, active flag, and its running balance in piasters
 * together with the ledger sequence. Create and Update apply the same rules: a non-blank Arabic
 * name is required, and the English name falls back to the Arabic one. Update, Activate and
 * Deactivate each stamp ModifiedAt with the current UTC time, and none of the methods in this
 * class touches CurrentBalance or LedgerSequence.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Procurement.Entities;

public class Supplier : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public string? ContactPerson { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? PaymentTerms { get; set; }
    /// <summary>
    /// Starts as true from Create; after that, only Activate and Deactivate change it.
    /// </summary>
    public bool IsActive { get; private set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? ModifiedAt { get; set; }

    /// <summary>
    /// The running balance as a whole in integer piasters. Positive means the
    /// branch owes the supplier; negative means it has credit.
    ///
    /// Denormalised off the supplier's sub-ledger, kept current in the same
    /// database transaction that books each row.
    ///
    /// Reconcile it against the latest <c>SupplierTransaction.BalanceAfter</c>.
    /// </summary>
    public long CurrentBalance { get; private set; }

    /// <summary>The last ledger sequence number assigned for this supplier.</summary>
    public long LedgerSequence { get; private set; }

    private Supplier() { }

    public static Supplier Create(
        Guid tenantId,
        string nameAr,
        string? nameEn = null,
        string? contactPerson = null,
        string? phone = null,
        string? email = null,
        string? address = null,
        string? paymentTerms = null)
    {
        // A name made only of whitespace counts as missing, so it fails here before anything is
        // built.
        if (string.IsNullOrWhiteSpace(nameAr))
            throw new DomainException(
                "SUPPLIER_NAME_REQUIRED",
                "Supplier Arabic name is required.");
        
        return new Supplier
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            NameAr = nameAr,
            NameEn = EnglishOrArabic(nameAr, nameEn),
            ContactPerson = contactPerson,
            Phone = phone,
            Email = email,
            Address = address,
            PaymentTerms = paymentTerms,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    public string NameAr { get; private set; } = string.Empty;
    public string NameEn { get; private set; } = string.Empty;

    public void Update(
        string nameAr,
        string? nameEn,
        string? contactPerson,
        string? phone,
        string? email,
        string? address,
        string? paymentTerms)
    {
        if (string.IsNullOrWhiteSpace(nameAr))
            throw new DomainException(
                "SUPPLIER_NAME_REQUIRED",
                "Supplier Arabic name is required.");
        
        NameAr = nameAr;
        NameEn = EnglishOrArabic(nameAr, nameEn);
        ContactPerson = contactPerson;
        Phone = phone;
        Email = email;
        Address = address;
        PaymentTerms = paymentTerms;
        // ModifiedAt is stamped on every Update, even when every value passed matches what was
        // already stored.
        ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A blank or null English name takes the trimmed Arabic one: nameAr " Nile " with nameEn null
    /// stores NameEn "Nile", while NameAr keeps the value exactly as passed.
    /// </summary>
    private static string EnglishOrArabic(string nameAr, string? nameEn) =>
        string.IsNullOrWhiteSpace(nameEn) ? nameAr.Trim() : nameEn.Trim();
    
    /// <summary>
    /// There is no state check, so calling this on a supplier that is already inactive only
    /// refreshes ModifiedAt.
    /// </summary>
    public void Deactivate()
    {
        IsActive = false;
        ModifiedAt = DateTime.UtcNow;
    }
    
    public void Activate()
    {
        IsActive = true;
        ModifiedAt = DateTime.UtcNow;
    }
}
