namespace Alnerio.Licensing;

/// <summary>
/// The customer-side license storage. The data root holds two files: <c>license.dat</c>, the
/// dealer-signed proof, and <c>install.id</c>, the per-machine anchor. This class validates and replaces
/// the first, and reports on both.
///
/// <see cref="Install"/> never writes the real path until the candidate has been staged and validated.
/// </summary>
public sealed class LicenseStore
{
    /// <summary>The dealer-signed proof (<see cref="LicenseFile"/>).</summary>
    public const string LicenseFileName = "license.dat";

    /// <summary>The per-machine anchor. Informational here.</summary>
    public const string InstallIdFileName = "install.id";

    // Staging name inside the data root: writing in-root keeps the final move on the same volume.
    private const string IncomingFileName = ".license.dat.incoming";

    private readonly Func<DateTime> _utcNow;

    /// <param name="dataRoot">The directory that holds the license files.</param>
    /// <param name="utcNow">Injected for tests; null means the clock.</param>
    public LicenseStore(string dataRoot, Func<DateTime>? utcNow = null)
    {
        DataRoot = dataRoot;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public string DataRoot { get; }
    public string LicensePath => Path.Combine(DataRoot, LicenseFileName);
    public string InstallIdPath => Path.Combine(DataRoot, InstallIdFileName);

    public bool HasLicense => File.Exists(LicensePath);
    public bool HasInstallId => File.Exists(InstallIdPath);

    /// <summary>Evaluate the license currently on disk against this machine.</summary>
    /// <param name="currentFingerprint">This machine's fingerprint.</param>
    public LicenseValidationResult Inspect(string currentFingerprint, byte[]? publicKeyOverride = null) =>
        new LicenseValidator(LicensePath, currentFingerprint, _utcNow, publicKeyOverride).Validate();

    /// <summary>
    /// Validate a candidate <b>before</b> it becomes the shop's license. The candidate is staged inside the
    /// data root and validated at its staged path. A missing or tampered candidate is discarded and
    /// reported as rejected; every other state (valid, expired, wrong machine, …) is moved over the
    /// current license and reported as installed.
    /// </summary>
    /// <param name="licenseText">The full text of the license file to install.</param>
    /// <param name="currentFingerprint">This machine's fingerprint.</param>
    public LicenseInstallResult Install(string licenseText, string currentFingerprint, byte[]? publicKeyOverride = null)
    {
        if (string.IsNullOrWhiteSpace(licenseText))
            return new LicenseInstallResult(LicenseInstallOutcome.Rejected, LicenseState.Missing,
                $"{LicenseFileName} content is required", null, null) { Rejection = LicenseRejection.Empty };

        // Create-then-validate-then-move: the real path only receives content that has been validated.
        Directory.CreateDirectory(DataRoot);
        string stagedPath = Path.Combine(DataRoot, IncomingFileName);
        // A staged file left by an earlier failed install is overwritten here, so stale content is
        // never validated.
        File.WriteAllText(stagedPath, licenseText);

        LicenseValidationResult verdict = new LicenseValidator(stagedPath, currentFingerprint, _utcNow, publicKeyOverride)
            .Validate();

        // Only Missing and Tampered are refused; an expired or wrong-machine license still
        // replaces the current one and is reported with its state.
        if (verdict.State is LicenseState.Missing or LicenseState.Tampered)
        {
            // Delete failures are ignored because the rejection is already decided; a leftover
            // staged file is overwritten by the next install.
            TryDelete(stagedPath);
            return new LicenseInstallResult(LicenseInstallOutcome.Rejected, verdict.State, verdict.ReasonDetail,
                null, verdict.Payload) { Rejection = verdict.Rejection };
        }

        // Overwrite lets a new license replace the current one in one move within the data root.
        File.Move(stagedPath, LicensePath, overwrite: true);

        return new LicenseInstallResult(LicenseInstallOutcome.Installed, verdict.State, verdict.ReasonDetail,
            LicensePath, verdict.Payload);
    }

    /// <summary>
    /// Take the license off this machine. <see cref="LicenseFileName"/> is deleted; by default it is
    /// kept under a timestamped name first. The result carries whatever payload the file still yielded.
    /// </summary>
    public LicenseRemovalResult Remove(bool keepBackup = true)
    {
        if (!File.Exists(LicensePath))
            return new LicenseRemovalResult(LicenseRemovalOutcome.NotFound, LicensePath, null, null);

        // A readable envelope still reports who had it; a damaged one reports nothing. Wire format only
        // parses, it never verifies.
        LicensePayload? departing = null;
        // Reading the payload is best-effort; a file that cannot be parsed or read is still
        // removed.
        try
        {
            departing = LicenseFile.FromWireFormat(File.ReadAllText(LicensePath)).Payload;
        }
        catch (LicenseFormatException)
        {
        }
        catch (IOException)
        {
        }

        string? backupPath = null;
        if (keepBackup)
        {
            backupPath = NextBackupPath();
            // The copy is made before deletion, so if the copy throws the license stays in place.
            File.Copy(LicensePath, backupPath, overwrite: false);
        }

        // Without a backup the file is gone with only the departing payload, if any, left to
        // report it.
        File.Delete(LicensePath);
        return new LicenseRemovalResult(LicenseRemovalOutcome.Removed, LicensePath, backupPath, departing);
    }

    /// <summary>
    /// <c>license.dat.removed-yyyyMMddHHmmss[-n]</c>. Second-resolution timestamps can collide; a
    /// <c>-n</c> suffix keeps every copy.
    /// </summary>
    private string NextBackupPath()
    {
        string stamp = _utcNow().ToString("yyyyMMddHHmmss");
        string candidate = Path.Combine(DataRoot, $"{LicenseFileName}.removed-{stamp}");
        // The first duplicate is numbered -2, so the unsuffixed name counts as the first copy.
        int collision = 2;
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(DataRoot, $"{LicenseFileName}.removed-{stamp}-{collision}");
            collision++;
        }
        return candidate;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
