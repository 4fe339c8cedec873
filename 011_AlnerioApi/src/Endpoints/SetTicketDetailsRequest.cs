namespace Alnerio.Api.Endpoints;

/// <summary>
/// Argumentos editables por el patrón tri-estado existente.
///
/// El booleano indica intención de modificar el campo; el valor correspondiente puede ser
/// null cuando se quiere vaciar el campo.
/// </summary>
public record SetTicketDetailsRequest(
    bool CustomerIdProvided,
    Guid? CustomerId,
    bool CustomerNameProvided,
    string? CustomerName,
    bool ScheduledAtProvided,
    DateTimeOffset? ScheduledAt,
    bool DeliveryAddressProvided,
    string? DeliveryAddress);
