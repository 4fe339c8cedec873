using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Settings.Enums;

namespace Alnerio.Domain.Settings.Entities;

/// <summary>
/// Ticket numbering format for a tenant. Prefix and pad width are checked on both Create and
/// Update; the reset policy locks once HasIssued is set.
/// </summary>
public sealed class TicketNumerator : Entity, ITenantScoped
{
    /// <summary>The longest prefix a numerator may have.</summary>
    public const int MaxPrefixLength = 8;

    /// <summary>The widest pad a numerator may use.</summary>
    public const int MaxPadWidth = 9;

    public Guid TenantId { get; set; }
    public string Name { get; private set; } = string.Empty;

    /// <summary>The well-known internal key of this numerator, or null for an owner-created one.</summary>
    public string? SystemKey { get; private set; }

    /// <summary>
    /// Printed before the number. Empty means no prefix — the number is printed bare.
    /// </summary>
    public string Prefix { get; private set; } = string.Empty;

    /// <summary>
    /// The minimum digit count (a lifetime counter padded to this width); 0 means no padding —
    /// the bare number.
    /// </summary>
    public int PadWidth { get; private set; }

    /// <summary>When the running number returns to 1. Changing it isn't allowed once the
    /// numerator has issued (<see cref="MarkIssued"/>) — the issued numbers would collide.</summary>
    public NumeratorResetPolicy ResetPolicy { get; private set; }

    /// <summary>
    /// Whether the numerator has issued a number.
    /// </summary>
    public bool HasIssued { get; private set; }

    public DateTime CreatedAt { get; private set; }

    private TicketNumerator() { }

    private TicketNumerator(Guid id) : base(id) { }

    public static TicketNumerator Create(Guid tenantId, string name, string prefix, int padWidth,
        NumeratorResetPolicy resetPolicy, Guid? id = null, string? systemKey = null)
    {
        // Validates before constructing, so an invalid format never yields an instance.
        EnsureFormatValid(prefix, padWidth);
        var n = id.HasValue ? new TicketNumerator(id.Value) : new TicketNumerator();
        n.TenantId = tenantId;
        n.Name = name;
        n.SystemKey = systemKey;
        n.Prefix = prefix;
        n.PadWidth = padWidth;
        n.ResetPolicy = resetPolicy;
        n.HasIssued = false;
        n.CreatedAt = DateTime.UtcNow;
        return n; // a newly-created numerator has issued nothing
    }

    /// <summary>The base "Default" numerator: no prefix, bare numbers, never reset.</summary>
    public static TicketNumerator CreateDefault(Guid tenantId) =>
        Create(tenantId, "Default", string.Empty, 0, NumeratorResetPolicy.Never, WellKnownNumerators.DefaultId, "default");

    /// <summary>
    /// Edits the numerator's name and format. Once it has issued numbers, its reset policy
    /// can no longer change.
    /// </summary>
    public void Update(string name, string prefix, int padWidth, NumeratorResetPolicy resetPolicy)
    {
        EnsureFormatValid(prefix, padWidth);
        // Only a change of reset policy is blocked after issuing; name, prefix and pad width stay
        // editable.
        if (HasIssued && resetPolicy != ResetPolicy)
        {
            throw new DomainException(
                "NUMERATOR_RESET_POLICY_LOCKED",
                "This numerator has already issued numbers, so its reset policy cannot change. Create another numerator instead.");
        }
        // Assigned only after every check has passed, so a rejected update changes nothing.
        Name = name;
        Prefix = prefix;
        PadWidth = padWidth;
        ResetPolicy = resetPolicy;
    }

    /// <summary>Marks the numerator as having issued its first number.</summary>
    public void MarkIssued() => HasIssued = true;

    /// <summary>Rejects a prefix longer than <see cref="MaxPrefixLength"/> and a pad outside
    /// 0..<see cref="MaxPadWidth"/>.</summary>
    private static void EnsureFormatValid(string prefix, int padWidth)
    {
        // Null is not handled here; a null prefix throws a NullReferenceException instead of a
        // DomainException.
        if (prefix.Length > MaxPrefixLength)
        {
            throw new DomainException("NUMERATOR_PREFIX_TOO_LONG", $"A numerator prefix may be at most {MaxPrefixLength} characters.");
        }
        // Example: pad 4 accepted, 10 or -1 rejected.
        if (padWidth < 0 || padWidth > MaxPadWidth)
        {
            throw new DomainException("NUMERATOR_PAD_WIDTH_INVALID", $"A numerator pad width must be between 0 and {MaxPadWidth}.");
        }
    }
}
