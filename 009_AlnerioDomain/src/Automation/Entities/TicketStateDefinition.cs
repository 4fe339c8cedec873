/*
 * Models one ticket status inside a status group, with bilingual names, a colour, initial and
 * terminal flags and a money effect. Create builds seeded rows with no checks, leaving GroupKey as
 * Guid.Empty and MoneyEffect as None. CreateCustom and UpdateCustom refuse that empty group and
 * both route through ApplyCustom, so new and edited custom statuses obey the same rules: trimmed
 * names of 1 to 100 characters, a valid colour stored upper-case, no money effect on an initial
 * status, and a terminal flag on any status that closes or voids the ticket.
 */
using Alnerio.Domain.Automation.Enums;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Automation.Entities;

/// <summary>
/// A status of a specific TicketStateGroup.
/// </summary>
public class TicketStateDefinition : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public string Name { get; private set; } = string.Empty;
    /// <summary>The group this status belongs to. Seeded rows carry
    /// Guid.Empty here.</summary>
    public Guid GroupKey { get; private set; } = Guid.Empty;
    public string DisplayNameAr { get; private set; } = string.Empty;
    public string DisplayNameEn { get; private set; } = string.Empty;
    public string Color { get; private set; } = "#6B7280";
    public bool IsInitial { get; private set; }
    public bool IsTerminal { get; private set; }
    public bool IsSystem { get; private set; }
    public bool IsActive { get; private set; } = true;
    public int SortOrder { get; private set; }

    /// <summary>What the status does to the ticket's money. A status that
    /// closes or voids the ticket must be terminal; an initial status has none.</summary>
    public StatusMoneyEffect MoneyEffect { get; private set; }

    private TicketStateDefinition() { }
    private TicketStateDefinition(Guid id) : base(id) { }

    public static TicketStateDefinition Create(
        Guid tenantId,
        string name,
        string displayNameAr,
        string displayNameEn,
        string color,
        bool isInitial,
        bool isTerminal,
        bool isSystem,
        int sortOrder,
        Guid? id = default)
    {
        var s = id.HasValue ? new TicketStateDefinition(id.Value) : new TicketStateDefinition();
        s.TenantId = tenantId;
        s.Name = name;
        s.DisplayNameAr = displayNameAr;
        s.DisplayNameEn = displayNameEn;
        s.Color = color;
        s.IsInitial = isInitial;
        s.IsTerminal = isTerminal;
        s.IsSystem = isSystem;
        s.SortOrder = sortOrder;
        return s;
    }

    /// <summary>Creates a user-defined status inside a group.</summary>
    public static TicketStateDefinition CreateCustom(
        Guid tenantId, Guid groupId, string code,
        string displayNameAr, string displayNameEn,
        string color, bool isInitial, bool isTerminal,
        int sortOrder, Guid? id = default,
        StatusMoneyEffect moneyEffect = StatusMoneyEffect.None)
    {
        // Guid.Empty marks the seeded group, so a custom status must name a real group.
        if (groupId == Guid.Empty)
            throw new DomainException(
                "TICKET_STATUS_SYSTEM_GROUP",
                "The money states cannot be edited.");

        TicketStatusCodes.EnsureValid(code);

        var s = id.HasValue ? new TicketStateDefinition(id.Value) : new TicketStateDefinition();
        s.TenantId = tenantId;
        s.GroupKey = groupId;
        // The validated code becomes Name; UpdateCustom never touches it afterwards.
        s.Name = code;
        s.IsSystem = false;
        s.ApplyCustom(displayNameAr, displayNameEn, color,
            isInitial, isTerminal, sortOrder, true, moneyEffect);
        return s;
    }

    /// <summary>
    /// Edits a custom status. Not the code: the names of a workflow and
    /// its history are keyed on it.
    /// </summary>
    public void UpdateCustom(
        string displayNameAr, string displayNameEn,
        string color, bool isInitial, bool isTerminal,
        int sortOrder, bool isActive,
        StatusMoneyEffect? moneyEffect = null)
    {
        // Seeded statuses are locked either way: by the system flag or by having no group.
        if (IsSystem || GroupKey == Guid.Empty)
            throw new DomainException(
                "TICKET_STATUS_SYSTEM_GROUP",
                "The money states cannot be edited.");

        // A null money effect keeps the current one, which is still re-checked. Example: a status
        // with ClosesTicket edited with isInitial true and no effect keeps ClosesTicket and fails
        // with STATUS_EFFECT_ON_INITIAL.
        ApplyCustom(displayNameAr, displayNameEn, color,
            isInitial, isTerminal, sortOrder, isActive,
            moneyEffect ?? MoneyEffect);
    }

    private void ApplyCustom(
        string ar, string en, string color,
        bool isInitial, bool isTerminal,
        int sortOrder, bool isActive,
        StatusMoneyEffect moneyEffect)
    {
        // Names, colour and flags are written before the money-effect checks below; MoneyEffect
        // itself is assigned only after both checks pass.
        DisplayNameAr = StateName(ar);
        DisplayNameEn = StateName(en);

        if (!TicketStatusCodes.IsValidColor(color))
            throw new DomainException(
                "STATUS_COLOR_INVALID",
                "A status colour is #RRGGBB.");

        // Stored upper-cased: any lower-case hex digits that pass the check, as in #abcdef, are
        // kept as #ABCDEF.
        Color = color.ToUpperInvariant();
        IsInitial = isInitial;
        IsTerminal = isTerminal;
        SortOrder = sortOrder;
        IsActive = isActive;

        // Checks the incoming isInitial, not the stored flag, so the rule applies to the values
        // being saved.
        if (isInitial && moneyEffect != StatusMoneyEffect.None)
            throw new DomainException(
                "STATUS_EFFECT_ON_INITIAL",
                "The initial status cannot have a money effect.")
            {
                Details = new { Code = Name }
            };

        // RequiresPaid and None are allowed on non-terminal statuses; only ClosesTicket and
        // VoidsTicket demand isTerminal.
        if ((moneyEffect == StatusMoneyEffect.ClosesTicket
             || moneyEffect == StatusMoneyEffect.VoidsTicket)
            && !isTerminal)
            throw new DomainException(
                "STATUS_EFFECT_NEEDS_FINAL",
                "A status that closes or voids the ticket must be final.")
            {
                Details = new { Code = Name }
            };

        MoneyEffect = moneyEffect;
    }

    private static string StateName(string? value)
    {
        // Null counts as empty and the length limit applies after trimming: "  Ready  " becomes
        // "Ready" (5 characters), while 101 non-space characters throw.
        var v = (value ?? string.Empty).Trim();

        if (v.Length == 0)
            throw new DomainException(
                "STATUS_STATE_NAME_REQUIRED",
                "A status needs an Arabic and an English name.");

        if (v.Length > 100)
            throw new DomainException(
                "STATUS_STATE_NAME_TOO_LONG",
                "A status name is at most 100 characters.")
            {
                Details = new { MaxLength = 100 }
            };

        return v;
    }
}
