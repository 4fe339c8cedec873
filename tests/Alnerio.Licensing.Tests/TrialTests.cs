/*
 * Drives the sales gate through its provisional period and through licence states, with a
 * controllable clock. Provider builds a TrialStateProvider whose provisional state and clock
 * high-water mark are kept under a per-test temporary root and keyed by one key file. As a result,
 * a second provider built in the same test sees what the first one stored. Each test marks owner
 * setup complete, moves _now, then reads Refresh or Current.
 */
using Alnerio.Licensing;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alnerio.Licensing.Tests;

public sealed class TrialTests : IDisposable
{
    private static readonly DateTime SetupAt = new(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// A Missing result with no payload, expiry or cap, fed in wherever a test needs the no-licence
    /// case.
    /// </summary>
    private static readonly LicenseValidationResult NoLicence = new(LicenseState.Missing, null, null, null, "license.dat not present");

    private readonly string _root = Path.Combine(Path.GetTempPath(), "alnerio-trial-" + Guid.NewGuid().ToString("N"));
    private DateTime _now = SetupAt;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    // Built as the server builds it: state files keyed by the StateKeyFile, one provider per process.
    private TrialStateProvider Provider(Func<LicenseValidationResult> licence)
    {
        // The first call creates the key and later calls in the same test read it back, so state
        // written by an earlier provider stays readable.
        var key = StateKeyFile.ReadOrCreate(Path.Combine(_root, "state", ".key"));
        return new TrialStateProvider(licence, new ProvisionalStateStore(_root, key), new ClockHighWaterMarkStore(_root, key),
            new TrialOptions(), NullLogger<TrialStateProvider>.Instance, () => _now);
    }

    [Fact]
    public void Provisional_sales_run_for_the_period_then_stop_and_a_clock_turned_back_is_caught()
    {
        var trial = Provider(() => NoLicence);
        trial.MarkOwnerSetupComplete();
        // With default TrialOptions, setup starts a 14-day provisional period.
        Assert.Equal((SalesAuthorizationState.Allowed, 14), (trial.Current.State, trial.Current.DaysRemaining));

        // Half a day before the deadline, sales are still allowed but the warning level is
        // Critical.
        _now = SetupAt.AddDays(13.5);
        Assert.Equal((SalesAuthorizationState.Allowed, TrialWarningLevel.Critical), (trial.Refresh().State, trial.Current.WarningLevel));

        // The sales gate's read path recomputes once the deadline is crossed.
        _now = SetupAt.AddDays(14);
        trial.EnsureFresh();
        // At exactly 14 days sales are blocked, so the deadline instant itself already counts as
        // expired.
        Assert.Equal((SalesAuthorizationState.Blocked, SalesBlockReasons.SalesProvisionalExpired), (trial.Current.State, trial.Current.ReasonCode));

        // Clock turned back into the period, also across a restart: the stored high-water mark catches it.
        _now = SetupAt.AddDays(5);
        // A new provider over the same root reads the stored high-water mark from day 14, so a
        // clock at day 5 is behind it and needs time verification instead of being allowed.
        Assert.Equal(SalesAuthorizationState.TimeVerificationRequired, Provider(() => NoLicence).Refresh().State);
    }

    [Theory]
    [InlineData(-40, 20, SalesAuthorizationState.Allowed, SalesBlockReasons.Ok)]        // licensed, provisional period long over
    [InlineData(3, 20, SalesAuthorizationState.Allowed, SalesBlockReasons.Ok)]          // in the licence's grace window
    [InlineData(10, 2, SalesAuthorizationState.Blocked, SalesBlockReasons.SalesTrialExpired)] // grace over, even inside the provisional period
    public void A_verified_licence_decides_sales_until_its_grace_ends(int daysAfterExpiry, int daysSinceSetup, SalesAuthorizationState state, string reason)
    {
        // Places expiry so that the clock is daysAfterExpiry past it at daysSinceSetup; for
        // example, with 10 and 2 it expires 8 days before setup and the clock sits 2 days after
        // setup.
        var expiresAt = SetupAt.AddDays(daysSinceSetup - daysAfterExpiry);
        var payload = new LicensePayload("shop-1", "Corner Shop", LicensePlans.Standard, 1, expiresAt.AddYears(-1), expiresAt, null, GraceDays: 7);
        // Mirrors the validator's grading with a 7-day grace: negative offsets are Valid, 0 to 6
        // are Grace, and 7 or more are ReadOnly.
        var licenceState = daysAfterExpiry < 0 ? LicenseState.Valid : daysAfterExpiry < 7 ? LicenseState.Grace : LicenseState.ReadOnly;
        var licence = new LicenseValidationResult(licenceState, payload, expiresAt, 1, null);

        var trial = Provider(() => licence);
        trial.MarkOwnerSetupComplete();
        _now = SetupAt.AddDays(daysSinceSetup);

        // The -40/20 row is allowed although 20 days is past the 14-day period, and the 10/2 row
        // is blocked as SalesTrialExpired although it is only 2 days in.
        Assert.Equal((state, reason), (trial.Refresh().State, trial.Current.ReasonCode));
    }
}
