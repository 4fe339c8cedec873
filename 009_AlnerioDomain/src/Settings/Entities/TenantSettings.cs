/*
 * Holds one tenant's settings: business identity and receipt text, currency and language, till and
 * printing behaviour switches, slip and telemetry preferences, and setup-wizard state. Create sets
 * only the name, currency and language, so everything else starts at the property initializers'
 * defaults. Update overwrites the profile block as a whole. The grouped Set methods each change
 * their own switches and stamp UpdatedAt. Range checks exist only in SetTillBehaviour and
 * SetPrintingBehaviour, and the other setters store their values as given.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Settings.Entities;

public sealed class TenantSettings : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }

    public string BusinessName { get; private set; } = string.Empty;
    public string? BusinessNameAr { get; private set; }
    public string? Address { get; private set; }
    public string? AddressAr { get; private set; }
    public string? Phone { get; private set; }
    public string? TaxId { get; private set; }
    public string? LogoUrl { get; private set; }
    public string? ReceiptFooter { get; private set; }
    public string? ReceiptFooterAr { get; private set; }
    public string BaseCurrency { get; private set; } = "EGP";
    public string DefaultLanguage { get; private set; } = "ar";
    /// <summary>
    /// Defaults to true for new settings; only Update changes it.
    /// </summary>
    public bool RequireShiftForSales { get; private set; } = true;

    // "Work at the till" — behaviour switches owned by Settings.
    public bool ShowChangeDuePanel { get; private set; } = true;
    /// <summary>
    /// Starts at 0; SetTillBehaviour accepts 0 to 60 inclusive.
    /// </summary>
    public int ChangeDueAutoDismissSeconds { get; private set; }
    public bool ConfirmUnsentBeforePay { get; private set; } = true;
    public bool ShowTillModuleJumps { get; private set; } = true;
    public bool ShowClosedTodayTab { get; private set; } = true;
    /// <summary>
    /// Starts as "ask"; SetTillBehaviour only stores values that ReopenHeldEntitiesPolicies.IsValid
    /// accepts.
    /// </summary>
    public string ReopenHeldEntitiesPolicy { get; private set; } = "ask";

    // "Printing" — the owner's stance on printer nags.
    public int ConfirmPrintJobsAbove { get; private set; } = 4;
    public bool PrintKitchenVoidSlips { get; private set; } = true;

    public bool TelemetryOptIn { get; private set; }
    public bool AutoPrintRefundSlip { get; private set; }
    public bool AutoPrintReturnSlip { get; private set; }
    public bool RefundReasonRequired { get; private set; } = true;

    public bool IsSetupComplete { get; private set; }

    /// <summary>
    /// The tenant's declared business type, or null until the owner has declared it.
    /// </summary>
    public string? BusinessType { get; private set; }

    /// <summary>
    /// What the owner chose during the setup wizard, as JSON. Null until the wizard has run.
    /// </summary>
    public string? SetupOutcomeJson { get; private set; }

    public DateTime CreatedAt { get; private set; }
    /// <summary>
    /// Null until one of the stamping setters runs. Create sets only CreatedAt.
    /// </summary>
    public DateTime? UpdatedAt { get; private set; }

    private TenantSettings() { }

    private TenantSettings(Guid id) : base(id) { }

    public static TenantSettings Create(
        Guid tenantId,
        string businessName,
        string baseCurrency = "EGP",
        string defaultLanguage = "ar",
        Guid? id = null)
    {
        // A caller-supplied id goes to the base constructor; otherwise the parameterless
        // constructor is used.
        var s = id.HasValue ? new TenantSettings(id.Value) : new TenantSettings();
        s.TenantId = tenantId;
        s.BusinessName = businessName;
        s.BaseCurrency = baseCurrency;
        s.DefaultLanguage = defaultLanguage;
        s.IsSetupComplete = false;
        s.CreatedAt = DateTime.UtcNow;
        return s;
    }

    /// <summary>
    /// Every profile field is overwritten, so passing null clears an optional one. Till, printing,
    /// slip, refund-reason and telemetry switches are untouched, and no value is validated here.
    /// </summary>
    public void Update(
        string businessName,
        string? businessNameAr,
        string? address,
        string? addressAr,
        string? phone,
        string? taxId,
        string? logoUrl,
        string? receiptFooter,
        string? receiptFooterAr,
        string baseCurrency,
        string defaultLanguage,
        bool requireShiftForSales)
    {
        BusinessName = businessName;
        BusinessNameAr = businessNameAr;
        Address = address;
        AddressAr = addressAr;
        Phone = phone;
        TaxId = taxId;
        LogoUrl = logoUrl;
        ReceiptFooter = receiptFooter;
        ReceiptFooterAr = receiptFooterAr;
        BaseCurrency = baseCurrency;
        DefaultLanguage = defaultLanguage;
        RequireShiftForSales = requireShiftForSales;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Unlike the grouped setters, this and the setup and business-type recorders below do not
    /// stamp UpdatedAt.
    /// </summary>
    public void MarkSetupComplete() => IsSetupComplete = true;

    /// <summary>Records what the owner chose during setup, as JSON.</summary>
    public void RecordSetupOutcome(string outcomeJson)
    {
        // Stored as given and overwritten on each call. The JSON is not parsed here.
        SetupOutcomeJson = outcomeJson;
    }

    /// <summary>
    /// Records the tenant's declared business type.
    /// </summary>
    public void SetBusinessType(string businessType)
    {
        BusinessType = businessType;
    }

    /// <summary>
    /// Returns this, so test setup can chain it after Create.
    /// </summary>
    public TenantSettings SetTypeForTest(string businessType) { SetBusinessType(businessType); return this; }

    public void SetAutoPrintSlips(bool refundSlip, bool returnSlip)
    {
        AutoPrintRefundSlip = refundSlip;
        AutoPrintReturnSlip = returnSlip;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTillBehaviour(
        bool showChangeDuePanel,
        int changeDueAutoDismissSeconds,
        bool confirmUnsentBeforePay,
        bool showTillModuleJumps,
        bool showClosedTodayTab,
        string reopenHeldEntitiesPolicy)
    {
        // Bounds are inclusive: 60 is accepted and 61 is rejected.
        if (changeDueAutoDismissSeconds < 0 || changeDueAutoDismissSeconds > 60)
        {
            throw new DomainException("SETTINGS_VALUE_OUT_OF_RANGE", "The change panel closes after 0–60 seconds.");
        }
        // Both checks run before any assignment, so a rejected call leaves all six switches
        // unchanged.
        if (!ReopenHeldEntitiesPolicies.IsValid(reopenHeldEntitiesPolicy))
        {
            throw new DomainException("SETTINGS_VALUE_INVALID", "The reopen policy is ask, share or without.");
        }
        ShowChangeDuePanel = showChangeDuePanel;
        ChangeDueAutoDismissSeconds = changeDueAutoDismissSeconds;
        ConfirmUnsentBeforePay = confirmUnsentBeforePay;
        ShowTillModuleJumps = showTillModuleJumps;
        ShowClosedTodayTab = showClosedTodayTab;
        ReopenHeldEntitiesPolicy = reopenHeldEntitiesPolicy;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetRefundReasonRequired(bool required)
    {
        RefundReasonRequired = required;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPrintingBehaviour(int confirmPrintJobsAbove, bool printKitchenVoidSlips)
    {
        // Inclusive 0 to 50, checked before either value is written.
        if (confirmPrintJobsAbove < 0 || confirmPrintJobsAbove > 50)
        {
            throw new DomainException("SETTINGS_VALUE_OUT_OF_RANGE", "The print confirmation threshold is 0–50 jobs.");
        }
        ConfirmPrintJobsAbove = confirmPrintJobsAbove;
        PrintKitchenVoidSlips = printKitchenVoidSlips;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTelemetryOptIn(bool value)
    {
        TelemetryOptIn = value;
        UpdatedAt = DateTime.UtcNow;
    }
}
