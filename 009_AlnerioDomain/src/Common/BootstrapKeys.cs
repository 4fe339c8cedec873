using System.Text.RegularExpressions;

namespace Alnerio.Domain.Common;

/// <summary>
/// Stable seed identities for system-owned root entities (ServiceCenter,
/// standard EntityType, WorkflowDefinition, AutoApprovalRule).
///
/// A key is what startup code matches instead of human-authored names, so a
/// rename, locale change, or legitimate duplicate can never strand a policy
/// or create a second canonical row. A key is stamped AT MOST once and never
/// overwritten or reused; new keys are added for new policy.
/// </summary>
public static partial class BootstrapKeys
{
    /// <summary>Storage/ABI width: the
    /// <c>ix_auto_approval_rules_tenant_predecessor_key</c> unique index column.</summary>
    public const int MaxLength = 50;

    /// <summary>
    /// \z anchors at the true end of the string, so a trailing newline does not match, unlike $.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9_]*(:[a-z0-9_-]+)*\z")]
    private static partial Regex Format();

    /// <summary>
    /// Lower-case root segment (a letter, then letters, digits and underscores);
    /// optional colon-separated lower-case, digit, underscore and hyphen segments
    /// behind it; max 50, regardless of provenance (derived keys never exceed it either).
    /// </summary>
    public static bool IsValid(string? key) =>
        key is not null && key.Length <= MaxLength && Format().IsMatch(key);

    /// <summary>Domain invariant: shared by the auto-approver bridge and every
    /// entity-type creation path, admin/import included.</summary>
    public static void EnsureValidOrNull(string? key)
    {
        // Null passes through, so one call serves both seeded and unseeded creation paths.
        if (key is not null && !IsValid(key))
        {
            // The rejected key goes into Details so callers can report it.
            throw new DomainException(
                "BOOTSTRAP_KEY_INVALID",
                "A bootstrap key must be lower-case letters, digits, underscores, hyphens and colons (max 50).")
            {
                Details = new { key }
            };
        }
    }
}
