using System.Text.Json.Serialization;

namespace Alnerio.Licensing;

/// <summary>
/// Members are numbered by position. Inserting one renumbers every member after it.
/// </summary>
public enum LicenseState { Missing, Valid, Grace, ReadOnly, Locked, Tampered }

public enum LicenseInstallOutcome
{
    Installed,
    /// <summary>
    /// A rejected install carries its cause in LicenseInstallRejection.
    /// </summary>
    Rejected,
}

public enum LicenseRemovalOutcome
{
    Removed,
    /// <summary>
    /// Removing a license that is not present is reported as an outcome, not an error.
    /// </summary>
    NotPresent,
}

/// <summary>Why an install was refused; the strings form the CLI contract.</summary>
public enum LicenseRejection
{
    /// <summary>License file has no content.</summary>
    Empty,
    /// <summary>License file could not be read (I/O failure, locked or special file).</summary>
    Unreadable,
    /// <summary>Not an envelope, not valid UTF-8 or payload cannot be decoded.</summary>
    Malformed,
    /// <summary>No verifiable signature and no allowed activation token match.</summary>
    Unverifiable,
    /// <summary>
    /// Signature present but not valid for the payload bytes.
    /// </summary>
    SignatureMismatch,
    /// <summary>
    /// Signed claims target a different machine id than this one.
    /// </summary>
    WrongMachine,
}

/// <summary>An install attempt that was refused, with the specific cause.</summary>
/// <param name="Reason">Cause code (e.g. Empty, Malformed, Unverifiable, WrongMachine).</param>
/// <param name="Message">Human-readable detail.</param>
public sealed record LicenseInstallRejection(LicenseRejection Reason, string Message);

/// <summary>
/// Renewal telemetry from a future server, signed as part of the claims blob.
/// Fields missing from the server response leave the corresponding bits untouched
/// on Validate.
/// </summary>
public sealed record LicenseValidationHints(bool CanRenewOnline, string? NextRenewalUrl, string? SupportUrl);

/// <summary>
/// The verifiable part of a license. Serialized as the exact inner JSON bytes that are
/// signed; the verifier checks signature over these bytes before trusting any field.
/// </summary>
/// <remarks>
/// <para>Wire contract: property names serialize as snake_case via
/// <see cref="JsonPropertyNameAttribute"/> regardless of the global policy, and
/// unknown or missing properties are ignored. Under AD-20 these claims travel inside
/// a signed response: the limits + branches blob arrives as an embedded signed
/// envelope (base64) that the client stores verbatim and verifies on every load.</para>
/// <para>The names never change; the server signs canonical UTF-8 JSON with snake_case
/// property names and no null canonical properties.</para>
/// </remarks>
/// <param name="LicenseId">The id.</param>
/// <param name="Customer">The customer.</param>
/// <param name="MachineId">The machine id.</param>
/// <param name="ProductCode">The product code.</param>
/// <param name="Plan">The plan.</param>
/// <param name="ContactEmail">The contact email.</param>
/// <param name="OptionalValidUntilUtc">The date/time.</param>
/// <param name="GraceUntilUtc">The date/time.</param>
/// <param name="ServerTimeUtc">The date/time.</param>
/// <param name="ExpirationBehavior">The behavior.</param>
/// <param name="SupportUser">The user.</param>
/// <param name="SupportPassword">The password.</param>
/// <param name="Flags">The flags.</param>
/// <param name="Hints">The hints.</param>
/// <param name="EmbeddedSignedLimits">The signed limits.</param>
/// <param name="EmbeddedSignedBranches">The signed branches.</param>
/// <param name="ProductOperations">The operations.</param>
public sealed record LicenseClaims(
    string? LicenseId,
    string? Customer,
    string? MachineId,
    /// <summary>Licensed product code.</summary>
    string? ProductCode,
    /// <summary>Commercial plan name, e.g. "Starter", "Professional".</summary>
    string? Plan,
    string? ContactEmail,
    DateTime? OptionalValidUntilUtc,
    DateTime? GraceUntilUtc,
    DateTime ServerTimeUtc,
    string? ExpirationBehavior,
    // Support credentials intentionally live INSIDE the signed claims. Integrity, not
    // confidentiality: anyone with the license file can read them, so never put a
    // secret here that you would not distribute to every installer.
    string? SupportUser,
    string? SupportPassword,
    IReadOnlyDictionary<string, bool>? Flags,
    /// <summary>Renewal telemetry; also signed.</summary>
    LicenseValidationHints? Hints = null,
    /// <summary>Signed base64 envelope carrying the limits: verbatim from the
    /// server, verified like a license (shared ed25519 material) on every read.
    /// <see langword="null"/> locally means no limits: an offline grant
    /// cannot grow higher on its own.</summary>
    string? EmbeddedSignedLimits = null,
    /// <summary>Signed base64 envelope carrying the office branches:
    /// verbatim from the server, verified like a license on every read.
    /// <see langword="null"/> on a grant means "branches not confirmed":
    /// consumers keep the last verified set (they never authorize it on
    /// their own). Separate from the limits so downgrading reduces only
    /// branches.</summary>
    string? EmbeddedSignedBranches = null,
    /// <summary>
    /// Authorized api-family operations for this license (from the server). When
    /// null (custom/pinned licenses) the stage ceiling decides alone; when set,
    /// the intersection of both governs permissions.
    /// </summary>
    IReadOnlyList<string>? ProductOperations = null);

/// <summary>
/// Result of validating the license file, published through the global snapshot.
/// </summary>
/// <param name="State">The state.</param>
/// <param name="Claims">The claims.</param>
/// <param name="ReasonCode">The reason code.</param>
public sealed record LicenseValidationResult(LicenseState State, LicenseClaims? Claims, string? ReasonCode);
