/*
 * Defines the request for the shift waste report, filtered by shift, dates or branch.
 */
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Queries.Reports;

public record ShiftWasteQuery(
    Guid? ShiftId,
    DateOnly? FromDate,
    DateOnly? ToDate,
    Guid? BranchId) : IRequest<ShiftWasteReportDto>;
