/*
 * Both store and drawer terminal identifiers are optional and default to null.
 */
namespace Alnerio.Api.Endpoints;

public record ProcessCustomerReturnRequest(Guid? StoreId = null, Guid? DrawerTerminalId = null);
