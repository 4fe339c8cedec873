using System.Text.Json.Serialization;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>Create / update a status group. The full graph (states + transitions) lives
/// inline in one payload.</summary>
public record TicketStatusGroupInput(
    string Code,
    string NameAr,
    string NameEn,
    int SortOrder,
    bool IsActive,
    IReadOnlyList<Guid> TicketTypeIds,
    IReadOnlyList<TicketStatusStateInput> States,
    IReadOnlyList<TicketStatusTransitionInput> Transitions,
    IReadOnlyList<Guid>? MainForTicketTypeIds = null,
    bool ConfirmHeldEffectChange = false);

/// <summary>One state row inside a <see cref="TicketStatusGroupInput"/>. <see
/// cref="StatusStateId"/> null = new state; otherwise an existing state.
/// <para><see cref="MoneyEffect"/> is optional and is serialized by name.</para></summary>
public record TicketStatusStateInput(
    Guid? StatusStateId,
    string Code,
    string NameAr,
    string NameEn,
    string Color,
    bool IsInitial,
    bool IsTerminal,
    bool IsActive,
    int SortOrder,
    [property: JsonConverter(typeof(JsonStringEnumConverter<Alnerio.Domain.Automation.Enums.StatusMoneyEffect>))]
    Alnerio.Domain.Automation.Enums.StatusMoneyEffect? MoneyEffect = null);

/// <summary>One edge between two states of the same payload, identified by their codes.
/// <c>RequiredPermission</c> is null when no permission is required.</summary>
public record TicketStatusTransitionInput(string FromCode, string ToCode, string? RequiredPermission);
