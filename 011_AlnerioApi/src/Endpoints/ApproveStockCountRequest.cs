/*
 * Holds nullable per-item lists of serial strings, keyed by inventory item identifier.
 */
namespace Alnerio.Api.Endpoints;

public record ApproveStockCountRequest(Dictionary<Guid, List<string>>? MissingSerials);
