/*
 * Only the received quantity is required; batch, expiry and serial numbers default to null.
 */
namespace Alnerio.Api.Endpoints;

public record ReceivePoLineRequest(decimal QuantityReceived, string? BatchNumber = null, DateTime? ExpiryDate = null, List<string>? SerialNumbers = null);
