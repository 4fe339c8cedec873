namespace Alnerio.Licensing;

/// <summary>
/// License-level policy and installation knobs. <c>ProvisionalDays</c> is the
/// unlicensed provisional allowance measured from owner setup (AT-08/AT-10).
/// </summary>
/// <param name="ProvisionalDays">Unlicensed allowance in days from owner setup.</param>
/// <param name="ClockSkewHours">Rollback tolerance before TIME_VERIFICATION_REQUIRED.</param>
public sealed record TrialOptions(int ProvisionalDays = 14, int ClockSkewHours = 48);
