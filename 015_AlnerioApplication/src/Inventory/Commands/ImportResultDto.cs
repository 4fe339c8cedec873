/*
 * Summarizes an import. For auditing, written rows equal SuccessCount and refused rows are each
 * error's row number.
 */
using Alnerio.Application.Common.Audit;

namespace Alnerio.Application.Inventory.Commands;

public record ImportResultDto(
    int TotalRows,
    int SuccessCount,
    int ErrorCount,
    List<ImportErrorDto> Errors) : IAuditRowsOutcome
{
    int IAuditRowsOutcome.WrittenRows => SuccessCount;
    IEnumerable<int> IAuditRowsOutcome.RefusedRowNumbers => Errors.Select(e => e.Row);
}
