/*
 * Request for the scale-barcode rules, answered as a list of rule DTOs.
 */
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.ScaleBarcodes;

public sealed record ListScaleBarcodeRulesQuery : IRequest<List<ScaleBarcodeRuleDto>>;
