/*
 * Exercises licence issuance, signature and machine checks, expiry grading, and installing and
 * removing a licence file, using a key pair and temporary folder made per test instance. The
 * constructor builds the store and fingerprint over a unique root, and Dispose deletes that root,
 * so tests share no files. The store and validator read time through lambdas over _now, which lets
 * a test sign at Today and then move the clock. Drafts go through Draft and then Signed, and
 * validation gets the matching public key, except in the one check that relies on the built-in
 * key.
 */
using Alnerio.Licensing;

namespace Alnerio.Licensing.Tests;

public sealed class LicenseTests : IDisposable
{
    /// <summary>
    /// Fixed UTC instant used as both the issuance time and the starting clock, so expiry offsets
    /// in the theory are counted from a known point.
    /// </summary>
    private static readonly DateTime Today = new(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc);

    // The tests' own key pair, passed only through the validator's publicKeyOverride.
    private readonly (byte[] Public, byte[] Private) _key = LicenseSigning.GenerateKeyPair();
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each test instance gets its own root,
    /// which Dispose removes recursively.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "alnerio-licence-" + Guid.NewGuid().ToString("N"));
    private readonly LicenseStore _store;
    private readonly string _fingerprint;
    /// <summary>
    /// Mutable clock read by every lambda handed to the store and validator; tests reassign it
    /// after signing to simulate time passing.
    /// </summary>
    private DateTime _now = Today;

    public LicenseTests()
    {
        _store = new LicenseStore(_root, () => _now);
        // The root is created before Compute runs because the fingerprint is computed with the
        // store's install-id path.
        Directory.CreateDirectory(_root);
        // The lambda returns one fixed identifier, so every draft that defaults to _fingerprint is
        // bound to this same machine value.
        _fingerprint = new MachineFingerprint(_store.InstallIdPath).Compute(() => "4c4c4544-0042-3510-8052-b4c04f4e4e32", null);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Starts from the Standard plan defaults dated Today and overrides identity, machine and
    /// entitlements in a with-expression; passing a fingerprint binds the licence to another
    /// machine, as the wrong-machine check does.
    /// </summary>
    private LicenseDraft Draft(string? fingerprint = null) => LicenseDraft.ForPlan(LicensePlans.Standard, DateOnly.FromDateTime(Today)) with
    {
        LicenseId = "shop-1",
        CustomerName = "Corner Shop",
        MachineFingerprint = fingerprint ?? _fingerprint,
        Entitlements = [LicenseEntitlementCatalog.FeatureUpdates],
    };

    /// <summary>
    /// Signs with Today as the explicit issuance time, then serialises to the text form that
    /// EvaluateText and the store read.
    /// </summary>
    private string Signed(LicenseDraft draft) => LicenseIssuance.Sign(draft, _key.Private, Today).ToWireFormat();

    [Fact]
    public void Issuance_validates_and_signs_a_draft()
    {
        // An empty name and a zero terminal cap make Validate return problems, and Sign refuses an
        // invalid draft by throwing instead of producing a file.
        Assert.NotEmpty(LicenseIssuance.Validate(Draft() with { CustomerName = "", TerminalCap = 0 }));
        Assert.Throws<InvalidOperationException>(() => LicenseIssuance.Sign(Draft() with { CustomerName = "" }, _key.Private));

        Assert.Empty(LicenseIssuance.Validate(Draft()));
        // A catalogued entitlement raises no warning; an unknown one does.
        Assert.Empty(LicenseIssuance.Warnings(Draft(), DateOnly.FromDateTime(Today)));
        // Warnings differ from validation errors: a draft with an uncatalogued entitlement still
        // validates but is reported by name.
        Assert.Contains(LicenseIssuance.Warnings(Draft() with { Entitlements = ["reports.pro"] }, DateOnly.FromDateTime(Today)),
            w => w.Contains("reports.pro"));

        var result = LicenseValidator.EvaluateText(Signed(Draft()), _fingerprint, () => _now, _key.Public);
        Assert.Equal(LicenseState.Valid, result.State);
        Assert.Equal("shop-1", result.Payload!.LicenseId);
        Assert.Equal([LicenseEntitlementCatalog.FeatureUpdates], result.ActiveEntitlements);
    }

    /// <summary>
    /// Rows are offsets from expiry: 10 days before is Valid, 3 days after is still inside grace,
    /// and 30 days after falls to ReadOnly.
    /// </summary>
    [Theory]
    [InlineData(-10, LicenseState.Valid)]
    [InlineData(3, LicenseState.Grace)]
    [InlineData(30, LicenseState.ReadOnly)]
    public void Validator_follows_expiry_and_grace(int daysAfterExpiry, LicenseState expected)
    {
        File.WriteAllText(_store.LicensePath, Signed(Draft()));
        // Expiry is taken to be one year after issuance, the term these expected states imply for
        // the Standard draft.
        _now = Today.AddYears(1).AddDays(daysAfterExpiry);

        var result = new LicenseValidator(_store.LicensePath, _fingerprint, () => _now, _key.Public).Validate();

        Assert.Equal(expected, result.State);
        // The single signed entitlement stays active in Valid and Grace but not in ReadOnly.
        Assert.Equal(expected != LicenseState.ReadOnly, result.ActiveEntitlements.Count == 1);
    }

    [Fact]
    public void Validator_reports_tampered_and_missing()
    {
        Assert.Equal(LicenseState.Missing, _store.Inspect(_fingerprint, _key.Public).State);

        var wire = Signed(Draft());
        // The built-in public key stays in force: a licence signed by any other key never validates.
        Assert.Equal(LicenseRejection.SignatureMismatch, LicenseValidator.EvaluateText(wire, _fingerprint, () => _now).Rejection);

        var file = LicenseFile.FromWireFormat(wire);
        // Keeps the original signature over a payload whose TerminalCap was changed, so the
        // signature no longer matches and no effective cap is reported.
        var edited = new LicenseFile(file.Payload with { TerminalCap = 50 }, file.Signature).ToWireFormat();
        var tampered = LicenseValidator.EvaluateText(edited, _fingerprint, () => _now, _key.Public);
        Assert.Equal((LicenseState.Tampered, LicenseRejection.SignatureMismatch), (tampered.State, tampered.Rejection));
        Assert.Null(tampered.EffectiveTerminalCap);

        // A correctly signed licence for another fingerprint (64 zeros) is still refused as
        // WrongMachine, so a good signature alone does not pass.
        var otherMachine = LicenseValidator.EvaluateText(Signed(Draft(new string('0', 64))), _fingerprint, () => _now, _key.Public);
        Assert.Equal((LicenseState.Tampered, LicenseRejection.WrongMachine), (otherMachine.State, otherMachine.Rejection));
    }

    [Fact]
    public void Store_installs_and_removes_a_licence_file()
    {
        var installed = _store.Install(Signed(Draft()), _fingerprint, _key.Public);
        Assert.True(installed.Installed);
        Assert.Equal(LicenseState.Valid, _store.Inspect(_fingerprint, _key.Public).State);

        // Refusals leave the installed licence alone and carry the code the API answers with.
        var empty = _store.Install(" ", _fingerprint, _key.Public);
        // Whitespace-only text is rejected as LICENSE_EMPTY, and text that does not parse is
        // rejected as LICENSE_MALFORMED on the next lines.
        Assert.Equal((LicenseInstallOutcome.Rejected, "LICENSE_EMPTY"), (empty.Outcome, LicenseRejectionCodes.ErrorCode(empty.Rejection)));
        var garbage = _store.Install("not a licence", _fingerprint, _key.Public);
        Assert.Equal("LICENSE_MALFORMED", LicenseRejectionCodes.ErrorCode(garbage.Rejection));
        // Confirms that the two refused installs left the earlier valid licence in force.
        Assert.Equal(LicenseState.Valid, _store.Inspect(_fingerprint, _key.Public).State);

        // Remove reports the payload it removed and a backup path that exists on disk; a second
        // Remove finds nothing and returns NotFound.
        var removed = _store.Remove();
        Assert.True(removed.Removed);
        Assert.Equal("shop-1", removed.Payload!.LicenseId);
        Assert.True(File.Exists(removed.BackupPath));
        Assert.False(_store.HasLicense);
        Assert.Equal(LicenseRemovalOutcome.NotFound, _store.Remove().Outcome);
    }
}
