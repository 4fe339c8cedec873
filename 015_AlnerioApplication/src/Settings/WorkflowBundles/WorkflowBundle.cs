/*
 * Immutable positional records, each describing one row of a workflow bundle: a screen, a
 * numerator, a ticket type or a department.
 */
using System.Collections.Generic;
using Alnerio.Domain.POS.Enums;
using Alnerio.Domain.Settings.Enums;

namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>
/// NameEn can be omitted and then stays null, so only Name is guaranteed to hold a value.
/// </summary>
public sealed record WorkflowBundleScreenRow(
    string Name,
    string EntityTypeKey,
    string IconName,
    int SortOrder,
    string? NameEn = null);

public sealed record WorkflowBundleNumeratorRow(
    string SystemKey,
    string Name,
    string Prefix,
    int PadWidth,
    NumeratorResetPolicy ResetPolicy);

/// <summary>
/// Record equality compares RequiredEntityTypeKeys by list reference, so two rows holding equal
/// keys in separate lists are unequal. The shorter constructor supplies an empty array, never null.
/// </summary>
public sealed record WorkflowBundleTicketTypeRow(
    string BootstrapKey,
    string Code,
    string NameAr,
    string NameEn,
    string? Color,
    string? Icon,
    ScheduledAtMode ScheduledAtMode,
    bool RequiresCustomer,
    bool RequiresAddress,
    IReadOnlyList<string> RequiredEntityTypeKeys)
{
    /// <summary>A ticket type that requires no entity type.</summary>
    public WorkflowBundleTicketTypeRow(string BootstrapKey, string Code, string NameAr, string NameEn, string? Color, string? Icon,
        ScheduledAtMode ScheduledAtMode, bool RequiresCustomer, bool RequiresAddress)
        : this(BootstrapKey, Code, NameAr, NameEn, Color, Icon, ScheduledAtMode, RequiresCustomer, RequiresAddress, System.Array.Empty<string>()) { }
}

/// <summary>
/// Color and Icon may be null, while EntryMode must always be given.
/// </summary>
public sealed record WorkflowBundleDepartmentRow(
    string BootstrapKey,
    string NameAr,
    string NameEn,
    string? Color,
    string? Icon,
    DepartmentEntryMode EntryMode);
