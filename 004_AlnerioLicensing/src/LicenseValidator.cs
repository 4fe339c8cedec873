/*
 * Turns a licence file, or raw licence text, into a LicenseValidationResult by parsing the wire
 * format, verifying its signature against a public key, checking the machine binding and then
 * placing the clock's time against expiry and grace. Validate reads the configured file and passes
 * its text to the shared static Evaluate, while EvaluateText goes straight to Evaluate. Checks run
 * in a fixed order and the first failure returns, so an unverified payload is never judged for
 * expiry. The clock is read once per evaluation.
 */
using Alnerio.Licensing.Keys;

namespace Alnerio.Licensing;

/// <summary>
/// Verifies a licence file against the shipped public key and evaluates expiry/grace
/// through a supplied clock.
/// </summary>
public sealed class LicenseValidator
{
    private readonly string _licenseFilePath;
    private readonly string _currentFingerprint;
    private readonly byte[]? _publicKey;
    private readonly Func<DateTime> _utcNow;

    public LicenseValidator(string licenseFilePath, string currentMachineFingerprint, Func<DateTime>? utcNow = null, byte[]? publicKeyOverride = null)
    {
        _licenseFilePath = licenseFilePath;
        _currentFingerprint = currentMachineFingerprint;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        // When no override is given and LicensePublicKey.TryGetBytes yields null, construction
        // still succeeds; Evaluate later reports the missing key as Unverifiable.
        _publicKey = publicKeyOverride ?? LicensePublicKey.TryGetBytes();
    }

    public LicenseValidationResult Validate()
    {
        if (!File.Exists(_licenseFilePath))
        {
            // No Rejection is set for an absent file, so callers can tell absence apart from the
            // Unreadable read failure below.
            return new LicenseValidationResult(LicenseState.Missing, null, null, null, "license.dat not present");
        }

        string raw;
        try
        {
            raw = File.ReadAllText(_licenseFilePath);
        }
        catch (IOException ex)
        {
            // Only IOException is caught here; other exceptions from the read propagate to the
            // caller.
            return new LicenseValidationResult(LicenseState.Missing, null, null, null, "could not read license file: " + ex.Message)
            {
                Rejection = LicenseRejection.Unreadable
            };
        }

        return Evaluate(raw, _currentFingerprint, _publicKey, _utcNow());
    }

    /// <summary>Evaluate licence text directly.</summary>
    public static LicenseValidationResult EvaluateText(string licenseText, string currentMachineFingerprint, Func<DateTime>? utcNow = null, byte[]? publicKeyOverride = null)
    {
        return Evaluate(licenseText, currentMachineFingerprint, publicKeyOverride ?? LicensePublicKey.TryGetBytes(), (utcNow ?? (() => DateTime.UtcNow))());
    }

    private static LicenseValidationResult Evaluate(string raw, string currentFingerprint, byte[]? publicKey, DateTime now)
    {
        LicenseFile file;
        try
        {
            file = LicenseFile.FromWireFormat(raw);
        }
        catch (LicenseFormatException ex)
        {
            return new LicenseValidationResult(LicenseState.Tampered, null, null, null, "malformed license file: " + ex.Message)
            {
                Rejection = LicenseRejection.Malformed
            };
        }

        // Parsing runs before this check, so a malformed file reports Malformed even in a build
        // without a key; a null key gives Missing rather than Tampered.
        if (publicKey is null)
        {
            return new LicenseValidationResult(
                LicenseState.Missing,
                null,
                null,
                null,
                "build ships placeholder public key; no license can be verified (unlicensed: trial clock, no paid entitlements)")
            {
                Rejection = LicenseRejection.Unverifiable
            };
        }

        if (!LicenseSigning.Verify(file.SignedBytes, file.Signature, publicKey))
        {
            // Tampered results still carry the unverified payload and its expiry, but the result's
            // entitlements and caps stay empty because the state is neither Valid nor Grace.
            return new LicenseValidationResult(
                LicenseState.Tampered,
                file.Payload,
                file.Payload.ExpiresAt,
                file.Payload.TerminalCap,
                "signature does not match public key — file has been modified or signed by another key")
            {
                Rejection = LicenseRejection.SignatureMismatch
            };
        }

        // An empty fingerprint in the payload means the licence is unbound.
        if (!string.IsNullOrWhiteSpace(file.Payload.MachineFingerprint)
            && !string.Equals(file.Payload.MachineFingerprint, currentFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return new LicenseValidationResult(
                LicenseState.Tampered,
                file.Payload,
                file.Payload.ExpiresAt,
                file.Payload.TerminalCap,
                "license was issued for a different machine")
            {
                Rejection = LicenseRejection.WrongMachine
            };
        }

        // Expiry is exclusive: at exactly ExpiresAt the licence is no longer Valid.
        if (now < file.Payload.ExpiresAt)
        {
            return new LicenseValidationResult(LicenseState.Valid, file.Payload, file.Payload.ExpiresAt, file.Payload.TerminalCap, null);
        }

        // Negative GraceDays clamp to zero, so such a licence goes straight from Valid to
        // ReadOnly. A licence expiring at day 10 with GraceDays 7 is in Grace from day 10 until
        // day 17, then ReadOnly.
        var graceEnd = file.Payload.ExpiresAt.AddDays(Math.Max(0, file.Payload.GraceDays));
        if (now < graceEnd)
        {
            return new LicenseValidationResult(LicenseState.Grace, file.Payload, file.Payload.ExpiresAt, file.Payload.TerminalCap, $"within grace window until {graceEnd:O}");
        }

        return new LicenseValidationResult(LicenseState.ReadOnly, file.Payload, file.Payload.ExpiresAt, file.Payload.TerminalCap, $"expired on {file.Payload.ExpiresAt:O}, grace ended {graceEnd:O}");
    }
}
