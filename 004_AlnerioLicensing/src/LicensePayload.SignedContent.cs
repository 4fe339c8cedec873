using System.Text.Json.Serialization;

namespace Alnerio.Licensing;

/// <summary>
/// The signed content of a license file.
///   license_id        — ledger / revocation key
///   customer_name     — printed on the License card
///   plan              — display; entitlements are authoritative
///   terminal_cap      — terminal units this license licenses
///   issued_at         — UTC
///   expires_at        — UTC
///   machine_fingerprint — null = works on any shop machine
///   grace_days        — days of grace after expiry
///   entitlements      — the feature keys sold with the license; empty by default
///   support_tier      — defaults to "none"
///   user_cap / printer_cap — roster limits; 0 = unlimited
/// </summary>
public sealed record LicensePayload(
    [property: JsonPropertyName("license_id")] string LicenseId,
    [property: JsonPropertyName("customer_name")] string CustomerName,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("terminal_cap")] int TerminalCap,
    [property: JsonPropertyName("issued_at")] DateTime IssuedAt,
    [property: JsonPropertyName("expires_at")] DateTime ExpiresAt,
    [property: JsonPropertyName("machine_fingerprint")] string? MachineFingerprint,
    [property: JsonPropertyName("grace_days")] int GraceDays)
{
    /// <summary>
    /// Defaults to empty, so a payload that omits the key reads as having no entitlements rather
    /// than null.
    /// </summary>
    [JsonPropertyName("entitlements")]
    public IReadOnlyList<string> Entitlements { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A payload without a support tier reads as "none", the same default a draft's tier is checked
    /// against.
    /// </summary>
    [JsonPropertyName("support_tier")]
    public string SupportTier { get; init; } = "none";

    /// <summary>
    /// Absent means 0, which is unlimited, so an older payload without these caps imposes no roster
    /// limit.
    /// </summary>
    [JsonPropertyName("user_cap")]
    public int UserCap { get; init; }

    [JsonPropertyName("printer_cap")]
    public int PrinterCap { get; init; }
}
