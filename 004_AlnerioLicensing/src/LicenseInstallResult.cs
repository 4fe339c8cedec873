namespace Alnerio.Licensing;

/// <summary>How a licence install attempt ended.</summary>
public enum LicenseInstallOutcome
{
    /// <summary>The licence was verified and is now in place.</summary>
    Installed,
    /// <summary>The file did not verify; nothing on disk was changed.</summary>
    Tampered,
    /// <summary>The file was bound to another machine; nothing on disk was changed.</summary>
    WrongMachine,
    /// <summary>The file was not valid wire format.</summary>
    Malformed,
    /// <summary>The running build ships the placeholder public key.</summary>
    Unverifiable,
    /// <summary>A rejected install carries its cause in <see cref="LicenseInstallResult.Rejection"/>.</summary>
    Rejected,
}

/// <summary>How a licence removal attempt ended.</summary>
public enum LicenseRemovalOutcome
{
    /// <summary>The licence file existed and was removed.</summary>
    Removed,
    /// <summary>There was no licence file to remove.</summary>
    NotFound,
    /// <summary>The file could not be removed.</summary>
    Failed,
}

/// <summary>Why a licence was refused.</summary>
public enum LicenseRejection
{
    /// <summary>The input file is not a recognised licence wire format.</summary>
    Malformed,
    /// <summary>The input's signature did not verify against the public key.</summary>
    SignatureMismatch,
    /// <summary>The input's machine fingerprint did not match the currently running machine.</summary>
    WrongMachine,
    /// <summary>The running build ships a placeholder public key, so no licence can be verified.</summary>
    Unverifiable,
    /// <summary>The candidate file could not be read at all.</summary>
    Unreadable,
    /// <summary>The licence text has no content.</summary>
    Empty,
}

/// <summary>Result of <see cref="LicenseInstaller.Install"/>.</summary>
/// <param name="Outcome">Whether the licence was installed.</param>
/// <param name="State">The licence state after the attempt — on a failed install, the untouched on-disk licence's state.</param>
/// <param name="Detail">A human-readable summary suitable for a console or activity log.</param>
/// <param name="InstalledPath">The file now in place, or null on failure.</param>
/// <param name="Payload">The verified payload, or null on failure.</param>
public sealed record LicenseInstallResult(
    LicenseInstallOutcome Outcome,
    LicenseState State,
    string Detail,
    string? InstalledPath,
    LicensePayload? Payload)
{
    /// <summary>True when an installed licence produced the result.</summary>
    public bool Installed => Outcome == LicenseInstallOutcome.Installed;

    /// <summary>The typed failure reason, meant for failed installs.</summary>
    public LicenseRejection? Rejection { get; init; }
}

/// <summary>Result of <see cref="LicenseInstaller.Remove"/>.</summary>
/// <param name="Outcome">What happened.</param>
/// <param name="LicensePath">The licence file path.</param>
/// <param name="BackupPath">Where the licence was moved to, or null.</param>
/// <param name="Payload">The removed licence's payload, or null when there was none.</param>
public sealed record LicenseRemovalResult(
    LicenseRemovalOutcome Outcome,
    string LicensePath,
    string? BackupPath,
    LicensePayload? Payload)
{
    /// <summary>True when a licence file was actually removed.</summary>
    public bool Removed => Outcome == LicenseRemovalOutcome.Removed;
}
