/*
 * Body records for entity type and instance updates, with fields sent as JSON strings.
 */
namespace Alnerio.Api.Endpoints;

public record UpdateEntityTypeRequest(
    string NameAr,
    string NameEn,
    string DefaultState,
    string StatesJson,
    string CustomFieldsJson);

public record UpdateEntityInstanceRequest(
    string? Name,
    string FieldValuesJson);
