/*
 * Declares the request body record for RMA status updates.
 */
namespace Alnerio.Api.Endpoints;

public record UpdateRmaStatusRequest(string Action, string? Notes = null, Guid? StoreId = null);
