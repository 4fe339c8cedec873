/*
 * Models one kitchen display station in a branch: its names, sort order, active and default flags,
 * and JSON-text settings for timing, display and alerts. Create starts a station as active with
 * ModifiedAt null. Update, ClearDefault, Deactivate and Activate then change it and stamp
 * ModifiedAt in UTC. Each method sees only this station, so nothing here stops two stations from
 * both being default.
 */
namespace Alnerio.Domain.KDS.Entities;

using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

// Root A — independent consistency boundary (DOM-F §RULE-23/24: Single Default).
// Deactivate is atomic (clears IsDefault).
public class KdsStation : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid BranchId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string NameAr { get; private set; } = string.Empty;
    public int SortOrder { get; private set; }
    public bool IsActive { get; private set; }
    public bool IsDefault { get; private set; }
    /// <summary>
    /// These JSON defaults are plain strings. No method here parses or validates them, and Update
    /// replaces them whole.
    /// </summary>
    public string TimingThresholds { get; private set; } = """{"warningMinutes":5,"criticalMinutes":10}""";
    public string DisplayConfig { get; private set; } = "{}";
    public string AlertConfig { get; private set; } = """{"soundEnabled":true}""";
    public int? AutoBumpMinutes { get; set; }
    public DateTime CreatedAt { get; private set; }
    public DateTime? ModifiedAt { get; private set; }

    private KdsStation() { }
    private KdsStation(Guid id) : base(id) { }

    public static KdsStation Create(
        Guid tenantId,
        Guid branchId,
        string name,
        string nameAr,
        int sortOrder,
        bool isDefault = false,
        Guid? id = null)
    {
        var station = id.HasValue ? new KdsStation(id.Value) : new KdsStation();
        station.TenantId = tenantId;
        station.BranchId = branchId;
        station.Name = name;
        station.NameAr = nameAr;
        station.SortOrder = sortOrder;
        station.IsDefault = isDefault;
        station.IsActive = true;
        station.CreatedAt = DateTime.UtcNow;
        return station;
    }

    /// <summary>
    /// A null for any of the three config strings keeps the stored value. AutoBumpMinutes is always
    /// assigned, so leaving it out clears an existing value to null.
    /// </summary>
    public void Update(
        string name,
        string nameAr,
        int sortOrder,
        bool isDefault,
        string? timingThresholds = null,
        string? displayConfig = null,
        string? alertConfig = null,
        int? autoBumpMinutes = null)
    {
        Name = name;
        NameAr = nameAr;
        SortOrder = sortOrder;
        IsDefault = isDefault;
        if (timingThresholds is not null) TimingThresholds = timingThresholds;
        if (displayConfig is not null) DisplayConfig = displayConfig;
        if (alertConfig is not null) AlertConfig = alertConfig;
        AutoBumpMinutes = autoBumpMinutes;
        ModifiedAt = DateTime.UtcNow;
    }

    public void ClearDefault()
    {
        // The early return on a non-default station leaves ModifiedAt untouched, so calling this
        // across many stations stamps only the one that changed.
        if (!IsDefault) return;
        IsDefault = false;
        ModifiedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        // IsDefault is cleared here and Activate does not restore it, so a reactivated station
        // comes back as non-default.
        IsActive = false;
        IsDefault = false;
        ModifiedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        if (IsActive) return;
        IsActive = true;
        ModifiedAt = DateTime.UtcNow;
    }
}
