/*
 * Carries a single store identifier, which must be supplied.
 */
namespace Alnerio.Api.Endpoints;

public record SetPurchaseOrderStoreRequest(Guid StoreId);
