namespace Alnerio.Application.Printing.Services;

/// <summary>The device-agnostic names a printed document refers to.</summary>
public sealed record PrintPayloadNames(
    string? DepartmentNameAr = null,
    string? DepartmentNameEn = null,
    string? TerminalName = null,
    string? DocumentName = null)
{
    /// <summary>Nothing attached.</summary>
    public static readonly PrintPayloadNames None = new(null, null, null, null);
}
