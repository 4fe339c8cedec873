/*
 * Request record carrying one department id, which may be null.
 */
namespace Alnerio.Api.Endpoints;

public record SetLastDepartmentRequest(Guid? DepartmentId);
