namespace Alnerio.Application.Database;

/// <summary>
/// Read-side policy selection for desktop database mode.
/// </summary>
public sealed record DesktopDatabaseSelection
{
    /// <summary>
    /// Operational mode selected for the desktop process.
    /// </summary>
    public required DesktopDatabaseStatus Status { get; init; }

    /// <summary>
    /// Machine-readable reason that produced the selection.
    /// </summary>
    public required DesktopDatabaseReason Reason { get; init; }

    /// <summary>
    /// Redacted warning text safe for logs and operator-facing diagnostics.
    /// </summary>
    public string? Warning { get; init; }

    /// <summary>
    /// Compatibility bridge while existing code still asks for local/shared.
    /// </summary>
    public DesktopDatabaseMode Mode =>
        Status != DesktopDatabaseStatus.Local
            ? DesktopDatabaseMode.Shared
            : DesktopDatabaseMode.Local;

    /// <summary>
    /// True only for fail-closed shared maintenance selections.
    /// </summary>
    public bool IsMaintenance => Status == DesktopDatabaseStatus.SharedMaintenance;

    /// <summary>
    /// Creates a selection that allows the normal local database path while
    /// preserving a redacted warning when local is operator-forced or a built-in fallback.
    /// </summary>
    public static DesktopDatabaseSelection Local(
        DesktopDatabaseReason reason = DesktopDatabaseReason.None,
        string? warning = null) => new()
        {
            Status = DesktopDatabaseStatus.Local,
            Reason = reason,
            Warning = warning
        };

    /// <summary>
    /// Creates a selection that opens the normal PostgreSQL runtime connection.
    /// </summary>
    public static DesktopDatabaseSelection Shared() => new()
    {
        Status = DesktopDatabaseStatus.Shared,
        Reason = DesktopDatabaseReason.None
    };

    /// <summary>
    /// Creates a fail-closed shared maintenance selection without a provider DbContext.
    /// </summary>
    public static DesktopDatabaseSelection Maintenance(DesktopDatabaseReason reason) => new()
    {
        Status = DesktopDatabaseStatus.SharedMaintenance,
        Reason = reason
    };

    /// <summary>
    /// Reports only Status and Reason so the selection can be logged as is; Warning, though already
    /// redacted, is left out of this text, and callers that want it must read it themselves.
    /// </summary>
    public override string ToString() =>
        $"DesktopDatabaseSelection(Status={Status}, Reason={Reason})";
}
