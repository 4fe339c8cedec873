/*
 * Request records for starting a product timer and switching it to another product.
 */
namespace Alnerio.Api.Endpoints;

public record StartTimerRequest(Guid ProductId, Guid? EntityId = null, string? IdempotencyKey = null);

public record SwitchTimerRequest(Guid ProductId);
