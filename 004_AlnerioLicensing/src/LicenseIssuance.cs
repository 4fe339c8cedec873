namespace Alnerio.Licensing;

/// <summary>
/// Issuance DEFINITION: what a dealer license MUST carry, and how a partially-typed issuance becomes a
/// signed file. This class only produces what <see cref="LicenseFile"/> parses.
/// </summary>
public static class LicenseIssuance
{
    /// <summary>
    /// Everything a license cannot be submitted without. These are refusals: an entitlement or terminal
    /// count worth money must not be a typo that "saved fine". Weak-but-sane values ride
    /// <see cref="Warnings"/> instead, so the issuer can still sign a license on purpose.
    /// </summary>
    public static IReadOnlyList<string> Validate(LicenseDraft draft)
    {
        // Every check runs and its message is collected, so one pass reports all refusals at once;
        // an empty list means the draft can be signed.
        var outcome = new List<string>();

        if (string.IsNullOrWhiteSpace(draft.CustomerName))
            outcome.Add("Customer name is required — it is what the shop sees on its License card.");

        if (string.IsNullOrWhiteSpace(draft.LicenseId))
            outcome.Add("License ID is required — it is the key you file this issuance under in the ledger.");

        if (string.IsNullOrWhiteSpace(draft.Plan))
            outcome.Add("Plan is required.");

        // The terminal cap is the entire commercial deal; a cap below 1 licences nothing.
        if (draft.TerminalCap < 1)
            outcome.Add($"Terminals must be at least 1 (got {draft.TerminalCap}) — a cap of 0 would block pairing entirely.");

        if (draft.UserCap < 0)
            outcome.Add($"Users must be 0 or more (0 = unlimited; got {draft.UserCap}).");

        if (draft.PrinterCap < 0)
            outcome.Add($"Printers must be 0 or more (0 = unlimited; got {draft.PrinterCap}).");

        if (draft.GraceDays < 0)
            outcome.Add($"Grace days must be 0 or more (got {draft.GraceDays}).");

        // A default DateOnly means the date was never set, since no expiry would otherwise be
        // stored as 0001-01-01.
        if (draft.ExpiresOn == default)
            outcome.Add("Expiry date is required.");

        // A fingerprint is hex or nothing - it is copied off the shop's License card, and any other
        // glyph here is a clipboard corruption.
        if (!string.IsNullOrWhiteSpace(draft.MachineFingerprint) && !IsHex(draft.MachineFingerprint))
            outcome.Add("Machine fingerprint must be hex characters only — copy it from the shop's License card.");

        // Closed tier vocabulary: an unknown word here is a typo, never a tier.
        if (!LicenseSupportTiers.All.Contains(draft.SupportTier, StringComparer.Ordinal))
            outcome.Add(
                $"Support tier must be one of {string.Join(" / ", LicenseSupportTiers.All)} (got '{draft.SupportTier}').");

        // Unknown entitlements are deliberately NOT refused here; they are reported by Warnings instead.
        foreach (var entitlement in draft.Entitlements)
        {
            // A blank key is refused here even though ToPayload would drop it, so a stray empty
            // row is not silently lost.
            if (string.IsNullOrWhiteSpace(entitlement))
                outcome.Add("Entitlement keys cannot be blank.");
            // A comma inside a key would read as two keys once the list is joined.
            else if (entitlement.Contains(',', StringComparison.Ordinal))
                outcome.Add($"Entitlement key '{entitlement}' contains a comma — list keys separately.");
        }

        // A fingerprint-less license validates on ANY machine; for the free plan that is refused.
        if (string.Equals(draft.Plan, "free", StringComparison.Ordinal)
            && string.IsNullOrWhiteSpace(draft.MachineFingerprint))
            outcome.Add("A 'free' license must be bound to a machine fingerprint — ask the shop for it from /admin → License.");

        return outcome;
    }

    /// <summary>Readable list of the entitlement keys, or a note that there are none.</summary>
    public static string DescribeEntitlements(IReadOnlyCollection<string> entitlements) =>
        entitlements.Count != 0 ? string.Join(", ", entitlements) : "(none — base POS only, no paid add-ons)";

    /// <summary>
    /// Non-blocking concerns. A license with NO fingerprint is the classic mistake: it covers any machine.
    /// Returned lines are already legible.
    /// </summary>
    public static IReadOnlyList<string> Warnings(LicenseDraft draft, DateOnly today)
    {
        var outcome = new List<string>();

        // A missing fingerprint is the only case that skips the length check, so the 64-character
        // rule applies only when something was typed.
        if (string.IsNullOrWhiteSpace(draft.MachineFingerprint))
        {
            outcome.Add("No fingerprint: this license will validate on ANY machine. Fine for testing, never ship it.");
        }
        // A Alnerio fingerprint is exactly 64 hex characters; any other length points at a partial copy.
        else if (draft.MachineFingerprint.Trim().Length != 64)
        {
            outcome.Add(
                $"Fingerprint is {draft.MachineFingerprint.Trim().Length} characters; a Alnerio fingerprint is 64 hex characters. Check for a partial copy.");
        }

        // The default date is excluded because Validate already refuses it; warning about it again
        // would duplicate that message.
        if (draft.ExpiresOn != default && draft.ExpiresOn <= today)
            outcome.Add(
                $"Expiry {draft.ExpiresOn:yyyy-MM-dd} is not in the future — the moment the shop imports this its paid features switch off, and selling stops once any grace window has passed. Intentional only when you mean to revoke the licence.");

        if (string.Equals(draft.Plan, "free", StringComparison.Ordinal)
            && draft.GraceDays > 0)
            outcome.Add("The 'free' plan is documented as grace 0; a grace window here extends selling past the year's end.");

        if (draft.Entitlements.Count > 0)
        {
            // Matching is ordinal and case-sensitive, so a key differing only in case from a
            // catalog key is reported as unread.
            var unenforced = draft.Entitlements
                .Where(e => !LicenseEntitlementCatalog.Known.Any(k => string.Equals(k.Id, e, StringComparison.Ordinal)))
                .ToArray();
            if (unenforced.Length > 0)
                outcome.Add(
                    $"No feature gate reads {string.Join(", ", unenforced)} — the shop pays for it and gets nothing until a gate checks that exact key.");
        }

        // An unknown plan is only warned about, not refused.
        if (!LicensePlans.All.Contains(draft.Plan, StringComparer.Ordinal) && !string.IsNullOrWhiteSpace(draft.Plan))
            outcome.Add($"'{draft.Plan}' is not one of the documented plans ({string.Join(" / ", LicensePlans.All)}).");

        return outcome;
    }

    /// <summary>Sign a valid draft. Throws when the draft is not issuable — the dialog validates first.</summary>
    public static LicenseFile Sign(LicenseDraft draft, byte[] privateKey32Bytes, DateTime? issuedAtUtc = null)
    {
        // Validation is repeated here rather than trusted from the caller, so Sign never emits a
        // file that Validate would refuse.
        var refusals = Validate(draft);
        if (refusals.Count > 0)
            throw new InvalidOperationException("License draft is not valid: " + string.Join(" ", refusals));

        // Ed25519 private keys are exactly 32 bytes; any other length is refused before it reaches
        // the signer.
        if (privateKey32Bytes.Length != 32)
            throw new ArgumentException(
                $"Private key must be 32 raw bytes; got {privateKey32Bytes.Length}. Is this the right file?",
                nameof(privateKey32Bytes));

        // The signature covers the canonical bytes of the payload.
        var payload = ToPayload(draft, issuedAtUtc ?? DateTime.UtcNow);
        // The signature is over CanonicalBytes, not the draft, so any change to ToPayload changes
        // what is signed.
        var signature = LicenseSigning.Sign(LicenseFile.CanonicalBytes(payload), privateKey32Bytes);
        return new LicenseFile(payload, signature);
    }

    /// <summary>The payload a draft becomes, before signing.</summary>
    public static LicensePayload ToPayload(LicenseDraft draft, DateTime issuedAtUtc) => new(
        LicenseId: draft.LicenseId.Trim(),
        CustomerName: draft.CustomerName.Trim(),
        Plan: draft.Plan.Trim(),
        TerminalCap: draft.TerminalCap,
        IssuedAt: issuedAtUtc,
        ExpiresAt: new DateTime(draft.ExpiresOn, TimeOnly.MinValue, DateTimeKind.Utc),
        MachineFingerprint: string.IsNullOrWhiteSpace(draft.MachineFingerprint) ? null : draft.MachineFingerprint.Trim().ToLowerInvariant(),
        GraceDays: draft.GraceDays)
    {
        Entitlements = draft.Entitlements.Select(e => e.Trim()).Where(e => e.Length > 0).Distinct(StringComparer.Ordinal).ToArray(),
        SupportTier = draft.SupportTier,
        UserCap = draft.UserCap,
        PrinterCap = draft.PrinterCap,
    };

    /// <summary>A ledger-friendly default for the customer, and the suggested output file name.</summary>
    public static string SuggestLicenseId(string customerName, DateOnly issuedOn)
    {
        // Example: "Acme & Co." on 2025-03-01 gives "acme-co-2025-03-01"; a name with no ASCII
        // letters or digits gives just the date.
        var slug = Slug(customerName);
        return slug.Length == 0 ? issuedOn.ToString("yyyy-MM-dd") : $"{slug}-{issuedOn:yyyy-MM-dd}";
    }

    /// <summary>Lowercase letters and digits only, dash-joined — safe as a license id and a file stem.</summary>
    public static string Slug(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var c in value)
        {
            // Runs of other characters collapse to one dash, and no dash is added before the first
            // letter, so "  A--B " becomes "a-b".
            if (char.IsAsciiLetterOrDigit(c)) builder.Append(char.ToLowerInvariant(c));
            else if (builder.Length > 0 && builder[^1] != '-') builder.Append('-');
        }
        // Only a trailing dash can remain, because a leading one is never appended.
        return builder.ToString().Trim('-');
    }

    /// <summary>Suggested file name for the exported license. Not a transport contract.</summary>
    public static string SuggestFileName(string customerName, DateOnly issuedOn)
    {
        var slug = Slug(customerName);
        return slug.Length == 0 ? $"license-{issuedOn:yyyy-MM-dd}.dat" : $"{slug}-{issuedOn:yyyy-MM-dd}.dat";
    }

    private static bool IsHex(string value)
    {
        var trimmed = value.Trim();
        // An all-blank value is not hex; Validate only calls this when the fingerprint is
        // non-blank.
        return trimmed.Length > 0 && trimmed.All(char.IsAsciiHexDigit);
    }
}
