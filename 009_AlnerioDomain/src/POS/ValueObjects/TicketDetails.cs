using System.Linq;

namespace Alnerio.Domain.POS.ValueObjects;

/// <summary>
/// Informações contextuais de um ticket — campos que variam conforme o TicketType.
/// Snapshot: o que aconteceu no passado, imutável por convenção. Refactor: preenchimento por etapas.
/// </summary>
public sealed record TicketDetails(
    DateTimeOffset? ScheduledAt,
    string? DeliveryAddress,
    bool RequiresCustomerSnapshot,
    bool RequiresAddressSnapshot,
    bool RequiresScheduledAtSnapshot)
{
    /// <summary>Data/hora do evento (cardápio presencial, agendamento, entrega). Null se não usado.</summary>
    public DateTimeOffset? ScheduledAt { get; init; } = ScheduledAt;

    /// <summary>Endereço multiline do cliente para RequiresLocationOnDelivery. Null se não usado.</summary>
    public string? DeliveryAddress { get; init; } = DeliveryAddress;

    /// <summary>
    /// Política de cliente do TicketType, congelada no carrinho: quando verdadeiro,
    /// o fechamento exige um <c>ticketCustomerId</c> preenchido no próprio ticket.
    /// </summary>
    public bool RequiresCustomerSnapshot { get; init; } = RequiresCustomerSnapshot;

    /// <summary>Política de endereço do TicketType (pacote canônico), congelada no carrinho.</summary>
    public bool RequiresAddressSnapshot { get; init; } = RequiresAddressSnapshot;

    /// <summary>Política de horário do TicketType (pedido pré-agendado), congelada no carrinho.</summary>
    public bool RequiresScheduledAtSnapshot { get; init; } = RequiresScheduledAtSnapshot;

    /// <summary>
    /// Defaults to empty so the property is never null, even when no initializer runs.
    /// </summary>
    private readonly IReadOnlyList<Guid> _requiredEntityTypeIds = Array.Empty<Guid>();

    /// <summary>
    /// Entity Types do pedido sem entidade operacional vinculada (TD-014,
    /// <c>entity-types.md §D.2</c>): congelados no carrinho a partir do TicketType; o aceite os
    /// satisfaz criando o recurso vinculado e a saída os exige abertos. Instantâneo no passado —
    /// troca de config depois ignora todo item congelado.
    /// </summary>
    public IReadOnlyList<Guid> RequiredEntityTypeIds
    {
        get => _requiredEntityTypeIds;
        // A null input becomes empty, and a copy is taken, so later changes to the caller's list
        // cannot alter the frozen snapshot.
        init => _requiredEntityTypeIds = value is null ? Array.Empty<Guid>() : value.ToArray();
    }

    /// <summary>
    /// Replaces the record's generated equality, which would compare the list by reference; here
    /// two snapshots with the same ids in the same order are equal.
    /// </summary>
    public bool Equals(TicketDetails? other) =>
        other is not null &&
        ScheduledAt == other.ScheduledAt &&
        DeliveryAddress == other.DeliveryAddress &&
        RequiresCustomerSnapshot == other.RequiresCustomerSnapshot &&
        RequiresAddressSnapshot == other.RequiresAddressSnapshot &&
        RequiresScheduledAtSnapshot == other.RequiresScheduledAtSnapshot &&
        RequiredEntityTypeIds.SequenceEqual(other.RequiredEntityTypeIds);

    /// <summary>
    /// Must agree with Equals: it hashes each id in order rather than the list reference.
    /// </summary>
    public override int GetHashCode()
    {
        var h = new HashCode();
        h.Add(ScheduledAt);
        h.Add(DeliveryAddress);
        h.Add(RequiresCustomerSnapshot);
        h.Add(RequiresAddressSnapshot);
        h.Add(RequiresScheduledAtSnapshot);
        foreach (var id in RequiredEntityTypeIds) h.Add(id);
        return h.ToHashCode();
    }

    public static TicketDetails Empty { get; } = new(null, null, false, false, false);

    public static TicketDetails FromPolicy(
        bool requiresCustomer, bool requiresAddress, bool requiresScheduledAt,
        IReadOnlyList<Guid>? requiredEntityTypeIds = null) =>
        new(null, null, requiresCustomer, requiresAddress, requiresScheduledAt)
        {
            RequiredEntityTypeIds = requiredEntityTypeIds ?? Array.Empty<Guid>(),
        };

    /// <summary>
    /// Stored in UTC, so equal instants given with different offsets compare as equal snapshots.
    /// </summary>
    public TicketDetails WithScheduledAt(DateTimeOffset? scheduledAt) =>
        this with { ScheduledAt = scheduledAt?.ToUniversalTime() };
    public TicketDetails WithDeliveryAddress(string? deliveryAddress) => this with { DeliveryAddress = deliveryAddress };
    /// <summary>
    /// Replaces all four policies at once; leaving the ids out clears them rather than keeping the
    /// old list.
    /// </summary>
    public TicketDetails WithSnapshots(
        bool requiresCustomer, bool requiresAddress, bool requiresScheduledAt,
        IReadOnlyList<Guid>? requiredEntityTypeIds = null) =>
        this with
        {
            RequiresCustomerSnapshot = requiresCustomer,
            RequiresAddressSnapshot = requiresAddress,
            RequiresScheduledAtSnapshot = requiresScheduledAt,
            RequiredEntityTypeIds = requiredEntityTypeIds ?? Array.Empty<Guid>(),
        };
}
