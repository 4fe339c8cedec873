/*
 * Holds the editable fields of a license before it is signed. The defaults describe one terminal,
 * zero user and printer caps, seven grace days and no support tier. ForPlan builds a starting
 * draft from a plan ID and today's date.
 */
namespace Alnerio.Licensing;

/// <summary>A preview of a license before signing.</summary>
public sealed record LicenseDraft
{
    public string LicenseId { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public string Plan { get; init; } = LicensePlans.Free;
    public int TerminalCap { get; init; } = 1;
    public int UserCap { get; init; }
    public int PrinterCap { get; init; }
    public DateOnly ExpiresOn { get; init; }
    public int GraceDays { get; init; } = 7;
    public string MachineFingerprint { get; init; } = "";
    public IReadOnlyList<string> Entitlements { get; init; } = Array.Empty<string>();
    public string SupportTier { get; init; } = LicenseSupportTiers.None;

    /// <summary>
    /// Free gets caps of 1 and no grace days. Any other string, known plan or not, is kept as
    /// given, with a terminal cap of 1, zero user and printer caps and 7 grace days. Both expire
    /// one year after today.
    /// </summary>
    public static LicenseDraft ForPlan(string plan, DateOnly today)
    {
        return plan switch
        {
            LicensePlans.Free     => new() { Plan = LicensePlans.Free,     TerminalCap = 1, UserCap = 1, PrinterCap = 1, GraceDays = 0,  ExpiresOn = today.AddYears(1) },
            _                     => new() { Plan = plan,                  TerminalCap = 1, UserCap = 0, PrinterCap = 0, GraceDays = 7,  ExpiresOn = today.AddYears(1) },
        };
    }
}
